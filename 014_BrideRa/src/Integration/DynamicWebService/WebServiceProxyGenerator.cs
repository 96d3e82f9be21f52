/*
 * Builds a SOAP client assembly at run time from a WSDL and answers reflection questions about it.
 * The constructor reads the description, imports it as client code, compiles that in memory and
 * keeps the assembly. Later calls find their service class among the compiled types deriving from
 * SoapHttpClientProtocol, matched by simple name with case sensitivity. The given credentials are
 * used both to fetch the WSDL and on each client instance created.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using Microsoft.CSharp;

namespace BrideRa.Integration.DynamicWebService
{
	/// <summary>
	/// A SOAP client proxy built from a WSDL (read from its address with the credentials, or given as a document): the
	/// services it describes, their methods and their parameter and return types.
	/// </summary>
	public class WebServiceProxyGenerator : IWebServiceProxyGenerator
	{
		private readonly Assembly _assembly;
		private readonly NetworkCredential _credentials;

		public WebServiceProxyGenerator(string wsdlAddress, string wsdlDocument, NetworkCredential credentials)
		{
			_credentials = credentials;
			ServiceDescription description;
			// A null or empty document means the WSDL is downloaded from the address; otherwise
			// the address is not read here.
			if (string.IsNullOrEmpty(wsdlDocument))
			{
				using (var client = new WebClient { Credentials = credentials })
				using (var stream = client.OpenRead(wsdlAddress))
					description = ServiceDescription.Read(stream);
			}
			else
			{
				using (var reader = new StringReader(wsdlDocument))
					description = ServiceDescription.Read(reader);
			}

			var importer = new ServiceDescriptionImporter { ProtocolName = "Soap", Style = ServiceDescriptionImportStyle.Client };
			importer.AddServiceDescription(description, null, null);
			var codeNamespace = new CodeNamespace("BrideRa.Integration.DynamicWebService.Proxy");
			var unit = new CodeCompileUnit();
			unit.Namespaces.Add(codeNamespace);
			// NoCodeGenerated is one flag among the import warnings, so it is tested by mask, and
			// other warnings do not stop construction.
			if ((importer.Import(codeNamespace, unit) & ServiceDescriptionImportWarnings.NoCodeGenerated) != 0)
				throw new InvalidOperationException("The WSDL describes no SOAP service.");

			using (var provider = new CSharpCodeProvider())
			{
				// Compiles in memory against these framework assemblies. Only errors, not
				// warnings, fail construction, and their texts are joined with "; ".
				var results = provider.CompileAssemblyFromDom(new CompilerParameters(new[] { "System.dll", "System.Xml.dll", "System.Web.Services.dll", "System.Data.dll" }) { GenerateInMemory = true }, unit);
				if (results.Errors.HasErrors)
					throw new InvalidOperationException(string.Join("; ", results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.ErrorText)));
				_assembly = results.CompiledAssembly;
			}
		}

		private IEnumerable<Type> ServiceTypes()
		{
			return _assembly.GetTypes().Where(t => typeof(SoapHttpClientProtocol).IsAssignableFrom(t));
		}

		private Type ServiceType(string serviceName)
		{
			return ServiceTypes().FirstOrDefault(t => t.Name == serviceName) ?? throw new ArgumentException("The WSDL describes no service " + serviceName + ".");
		}

		public IEnumerable<string> GetServiceNames()
		{
			return ServiceTypes().Select(t => t.Name);
		}

		public IEnumerable<MethodInfo> EnumerateServiceMethods(string serviceName)
		{
			// DeclaredOnly keeps inherited protocol members out, and the attribute filter drops
			// any method lacking a SoapDocumentMethod or SoapRpcMethod attribute.
			return ServiceType(serviceName).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
				.Where(m => m.IsDefined(typeof(SoapDocumentMethodAttribute), false) || m.IsDefined(typeof(SoapRpcMethodAttribute), false));
		}

		public object GetAssemblyInstance(string serviceName)
		{
			// Credentials from the constructor are set only when given; otherwise the instance
			// keeps its defaults.
			var instance = (SoapHttpClientProtocol)Activator.CreateInstance(ServiceType(serviceName));
			if (_credentials != null)
				instance.Credentials = _credentials;
			return instance;
		}

		public ParameterInfo[] GetMethodParamsInfo(object serviceInstance, string methodName)
		{
			// The method is looked up on the instance's runtime type, so the lookup works for any
			// object carrying SOAP-attributed methods.
			return Method(serviceInstance.GetType(), methodName).GetParameters();
		}

		public ParameterInfo GetMethodReturnInfo(string serviceName, string methodName)
		{
			return Method(ServiceType(serviceName), methodName).ReturnParameter;
		}

		private static MethodInfo Method(Type serviceType, string methodName)
		{
			// With same-named overloads, the first SOAP-attributed match in reflection order wins.
			// No match throws an ArgumentException naming both the type and the method.
			return serviceType.GetMethods().FirstOrDefault(m => m.Name == methodName && (m.IsDefined(typeof(SoapDocumentMethodAttribute), false) || m.IsDefined(typeof(SoapRpcMethodAttribute), false)))
				?? throw new ArgumentException("The service " + serviceType.Name + " has no method " + methodName + ".");
		}
	}
}
