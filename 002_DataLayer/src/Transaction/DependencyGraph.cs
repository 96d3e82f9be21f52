using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.Extensions;
using MetaDataDefinition.Revisions.R1.DTO;
using SaaS.Exceptions;
using SaaS.Shared.Extensions;

namespace DataLayer.Transaction
{
    /// <summary>
    /// <see cref="DependencyGraphNode{T}"/>relying on datastructure.
    /// It could be unnecessary storage overhead to maintain everything as a list of objects 
    /// rather than possibly duplicate objects where multiple objects point to the same root object.
    /// </summary>
    public class DependencyGraph<T> where T : class
    {
        public string BusinessObjectName;
        /// <summary>
        /// This could be a large CPU consuming task for dependency graphs
        /// with a lot of nodes.
        /// Assign it once you are confident that bulk of your 
        /// dependency graph has no cyclic dependencies. Having placed the
        /// CheckForCyclicDependency at the end after constructing the whole 
        /// graph is the cpu intensive one to go with.
        /// </summary>
        public bool ThrowExceptionOnCyclicDependency;
        public bool IsEmpty { get { return _nodes.Count == 0; } }
        public IEnumerable<T> Nodes { get { return _nodes.Select(n => n.Data); } }

        /// <summary>
        /// <see cref="_nodes"/> is to contain an instance of a unique list of <see cref="DependencyGraphNode{T}"/>,
        /// instances that may exist within <see cref="DependencyGraphNode{T}.DependsOn"/> list of other instances.
        /// There may only be one instance of <see cref="DependencyGraphNode{T}"/> per <see cref="DependencyGraphNode{T}.Data"/> of type <see cref="T"/>.
        /// That allows for networks of exactly identical <see cref="T"/> objects eligible for dependencies changing the order
        /// of the participating objects within the network.
        /// Otherwise fields and their dependecies may appear identical when a field of _fieldName precedes another discarding
        /// the effective evaluation order of the field.
        /// </summary>
        private readonly HashSet<DependencyGraphNode<T>> _nodes = new HashSet<DependencyGraphNode<T>>();

        public void AddNode(T element)
        {
            FindOrAddNode(element);
        }

        /// <summary>
        /// Registers that <paramref name="toElement"/> depends on <paramref name="fromElement"/>.
        /// </summary>
        /// <param name="fromElement">Cannot evaluate toElement unless fromElement is evaluated</param>
        /// <param name="toElement">Dependent on fromElement in order to be evaluated.</param>
        /// <remarks>
        /// Ignores duplicate direct dependencies. fromA -> toB occurring more than once..
        /// </remarks>
        public void AddDependency(T fromElement, T toElement)
        {
            var fromNode = FindOrAddNode(fromElement);

            if (toElement != null)
                FindOrAddNode(toElement).DependsOn.Add(fromNode);
        }

        public void AddDependencies(T fromElement, IEnumerable<T> toElements)
        {
            var fromNode = FindOrAddNode(fromElement);

            // fromElement needs to be evaluated before each of the toElements.
            foreach (var toNode in toElements.Select(FindOrAddNode))
                toNode.DependsOn.Add(fromNode);
        }

        private DependencyGraphNode<T> FindOrAddNode(T element)
        {
            var result = _nodes.FirstOrDefault(n => n.Data.Equals(element));

            if (result == null)
            {
                result = new DependencyGraphNode<T>(){Data = element};
                _nodes.Add(result);
            }

            return result;
        }

        /// <summary>
        /// Sorts the Op list of ##<see cref="T"/> oobjects with most dependent one last,
        /// and least dependent one first.
        /// </summary>
        /// <remarks><see cref="T"/> is most likely fo type <see cref="FieldValue"/>.</remarks>
        public IEnumerable<T> TopologicalSort()
        {
            if (IsEmpty)
                return Enumerable.Empty<T>();

            var sortedNodes = new List<DependencyGraphNode<T>>();
            var visited = new HashSet<DependencyGraphNode<T>>();

            var startingNodes = _nodes.Where(n => !n.DependsOn.Any()).ToList();
            while (startingNodes.Any())
            {
                foreach (var startingNode in startingNodes)
                    Visit(startingNode, sortedNodes, visited, new HashSet<DependencyGraphNode<T>>());
                startingNodes = _nodes.Where(n => !n.DependsOn.Any()).ToList();
            }

            if (ThrowExceptionOnCyclicDependency)
            {
                if (_nodes.Count() > 1)
                {
                    var cyclicDependencyException = new CyclicDependencyHandler<T>(BusinessObjectName);
                    _nodes.ForEach(f => cyclicDependencyException.Data.Add(f.Data));
                    cyclicDependencyException.RaiseException();
                }
            }
            else
            {
                while (_nodes.Any())
                {
                    // try again because at this point _nodes may just have up to 2
                    //  strongly connected components; A<->B, B<->A.
                    // Such that one node of such components with the other without the dependency edge
                    // has been fully traversed.
                    // In such a case if you start too early with C the cycle is missed that's why we need find a node
                    // not yet visited.
                    var node = _nodes.FirstOrDefault(n => !n.DependsOn.Any());

                    while (node != null)
                    {
                        visited.Clear();
                        Visit(node, sortedNodes, visited, new HashSet<DependencyGraphNode<T>>());
                        node = _nodes.FirstOrDefault(n => !n.DependsOn.Any());
                    }

                    // Avoid multi-dependent cyclic dependencies which will never be detected
                    // in a normal depth first search.
                    var otherMultiDependent = _nodes.FirstOrDefault(
                        n => IsIncycle(n, n.DependsOn, new HashSet<DependencyGraphNode<T>>{n}));

                    if (otherMultiDependent != null)
                    {
                    // sort final
                        visited.Clear();
                        Visit(otherMultiDependent, sortedNodes, visited, new HashSet<DependencyGraphNode<T>>());
                    }
                }
            }

            return sortedNodes.Select(n => n.Data);
        }

        public void CheckForCyclicDependencies()
        {
            foreach (var node in _nodes)
                CyclicDependencyVisit(node, new Stack<DependencyGraphNode<T>>());
        }

        private void CyclicDependencyVisit(DependencyGraphNode<T> node, Stack<DependencyGraphNode<T>> callStack)
        {
            if (callStack.Contains(node))
            {
                var cyclicDependencyException = new CyclicDependencyHandler<T>(BusinessObjectName);
                callStack.Reverse().ForEach(n => cyclicDependencyException.Data.Add(n.Data));
                cyclicDependencyException.Data.Add(node.Data);
                var errorChain = cyclicDependencyException.Data.Select(x => x.ToString());
                throw new CyclicDependencyException(S._E("Cyclic dependency detected: {0}", string.Join(" -> ", errorChain)).SetLocalized());
            }

            callStack.Push(node);
            foreach (var dependsOn in node.DependsOn)
                CyclicDependencyVisit(dependsOn, callStack);
            callStack.Pop();
        }

        private static bool IsIncycle(DependencyGraphNode<T> startNode, IEnumerable<DependencyGraphNode<T>> dependencyNodes, ISet<DependencyGraphNode<T>> visited)
        {
            foreach (var dependencyNode in dependencyNodes)
            {
                if (dependencyNode == startNode || (visited.Add(dependencyNode)) && (IsIncycle(startNode, dependencyNode.DependsOn, visited)))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Verifies the dependecy graph using backtracking and visit marking to
        /// determine whether the dependency graph is acyclic.
        /// </summary>
        private void Visit(DependencyGraphNode<T> node, IList<DependencyGraphNode<T>> sortedNodes, ISet<DependencyGraphNode<T>> visited, ISet<DependencyGraphNode<T>> visitedInCurrentCallStack)
        {
            if (visitedInCurrentCallStack.Contains(node))
            {
                // We cannot simply return, because we need to finish sorting the other svps but with the cyclic dependency,
                // and right after we finish with this currentStack we return
                // but now the sortresult is corrupt because of the cyclic dependency and we need to detect it.
                if (ThrowExceptionOnCyclicDependency)
                {
                    var cyclicDependencyException = new CyclicDependencyHandler<T>(BusinessObjectName);
                    visitedInCurrentCallStack.ForEach(n => cyclicDependencyException.Data.Add(n.Data));
                    cyclicDependencyException.Data.Add(node.Data);
                    cyclicDependencyException.RaiseException();
                }
                else
                    return;
            }

            visitedInCurrentCallStack.Add(node);
            if (!visited.Contains(node))
            {
                visited.Add(node);

                foreach (var dependencyNode in node.DependsOn.ToList())
                {
                    node.DependsOn.Remove(dependencyNode);
                    Visit(dependencyNode, sortedNodes, visited, visitedInCurrentCallStack);
                }

                sortedNodes.Add(node);

                // When node has no more dependencies we remove it to prevent to appear as has not dependency
                // when the node is surrounded by edges that have not yet been visited in a backtracking DFS.
                // This allows multiple visits of a node because a dependencyNode can have many nodes depend on it
                if (!node.DependsOn.Any())
                {
                    _nodes.Remove(node);
                    foreach (var svpWithDependency in _nodes.Where(n => n.DependsOn.Contains(node)))
                        svpWithDependency.DependsOn.Remove(node);
                }
            }

            visitedInCurrentCallStack.Remove(node);
        }
    }
}
