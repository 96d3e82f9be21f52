/*
 * Contract for inspecting a generated SOAP client: service names, their methods, a new client
 * instance, and a method's parameters and return value.
 */
using System.Collections.Generic;
using System.Reflection;

namespace BrideRa.Integration.DynamicWebService
{
	public interface IWebServiceProxyGenerator
	{
		IEnumerable<string> GetServiceNames();

		IEnumerable<MethodInfo> EnumerateServiceMethods(string serviceName);

		object GetAssemblyInstance(string serviceName);

		ParameterInfo[] GetMethodParamsInfo(object serviceInstance, string methodName);

		ParameterInfo GetMethodReturnInfo(string serviceName, string methodName);
	}
}
