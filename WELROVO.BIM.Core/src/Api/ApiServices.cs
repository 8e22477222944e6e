using System;
using System.Net.Http;

namespace WELROVO.BIM.Core.Api
{
    /// <summary>Typed client of the API's account endpoints.</summary>
    /// <param name="httpClient">Set up by Host.Start with the API's base address and headers.</param>
    public class AccountApiService(HttpClient httpClient)
    {
        protected HttpClient HttpClient { get; } = httpClient;
    }

    /// <summary>Typed client of the API's connection endpoints.</summary>
    /// <param name="httpClient">Set up by Host.Start with the API's base address and headers.</param>
    public class ConnectionApiService(HttpClient httpClient)
    {
        protected HttpClient HttpClient { get; } = httpClient;
    }

    /// <summary>Typed client of the API's project endpoints.</summary>
    /// <param name="httpClient">Set up by Host.Start with the API's base address and headers.</param>
    public class ProjectApiService(HttpClient httpClient)
    {
        protected HttpClient HttpClient { get; } = httpClient;
    }

    /// <summary>Typed client of the API's storage endpoints.</summary>
    /// <param name="httpClient">Set up by Host.Start with the API's base address and headers.</param>
    public class StorageApiService(HttpClient httpClient)
    {
        protected HttpClient HttpClient { get; } = httpClient;
    }

    /// <summary>Sign-in for the API; its dialogs are owned by the plug-in's window.</summary>
    public class AuthenticatorApiService
    {
        /// <summary>Handle of the plug-in's window, set once the window is shown.</summary>
        public IntPtr ParentWindowHandle { get; set; }
    }

    /// <summary>The BIM host programs that the plug-ins run in.</summary>
    public enum PluginHost
    {
        Tekla,
    }
}
