/*
 * Declares two overloaded methods over text, _S returning a string and _E an ExceptionMessage,
 * each in four forms: with or without an HttpRequest, and with or without extra string arguments.
 */
using Microsoft.AspNetCore.Http;

namespace SaaS.Shared
{
    public interface IStringLocalizator
    {
        string _S(string str, HttpRequest request);

        string _S(string str);

        string _S(string str, HttpRequest request, params string[] args);

        string _S(string str, params string[] args);

        ExceptionMessage _E(string str, HttpRequest request);

        ExceptionMessage _E(string str);

        ExceptionMessage _E(string str, HttpRequest request, params string[] args);

        ExceptionMessage _E(string str, params string[] args);
    }
}
