using System;
using System.Collections.Generic;

namespace DataLayer.Transaction
{
    /// <summary>
    /// Contains a copy of the element data of type <see cref="T"/> 
    /// and a list of other nodes that it depends on so that <see cref="T"/> is 
    /// evaluated correctly.
    /// </summary>
    internal class DependencyGraphNode<T> where T : class
    {
        public T Data { get; set; }
        // DependsOnNodeInstances
        public HashSet<DependencyGraphNode<T>> DependsOn { get; protected set; }

        public DependencyGraphNode()
        {
            DependsOn = new HashSet<DependencyGraphNode<T>>();
        }

        public override int GetHashCode()
        {
            // Because the hashcode will be evaluated shortly after the construction of the
            // ##<see cref="DependencyGraph{T}"/> the hash code of ##<see cref="T"/> should still be the same.
            // At a later stage when evaluation of objects may make dependencies obsolete and 
            // disposal of ##<see cref="DependencyGraphNode{T}"/>is more alike,
            // this algorithm would otherwise change its own integrity by adding more hashing factors
            // with the hashing factors becoming variable and not constant anymore.
            // If T is edited within the ##<see cref="DependencyGraph{T}"/>that won't improve
            // with a compound hash because T is already constant such that the DependencyGraph is constant too.
            return Data.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var obj2 = obj as DependencyGraphNode<T>;
            return obj2 != null && Data.Equals(obj2.Data);
        }
    }
}
