// stubs/DotNetBrowser: a plain stand-in for DotNetBrowser, the commercial Chromium engine that no package
// registry serves. It holds only the types and members TalleRix names, so that the app builds and runs.
// The real engine needs a licence key from its maker; none is made here and none is accepted:
// EngineFactory.Create always refuses with a licence error, so no browser is ever created.
// The network types are plain data, so capture can be tested through an INetwork a test raises events on.
using Avalonia.Controls;
using DotNetBrowser.Browser;
using DotNetBrowser.Browser.Events;
using DotNetBrowser.Browser.Handlers;
using DotNetBrowser.Handlers;
using DotNetBrowser.Navigation.Events;
using DotNetBrowser.Net;
using DotNetBrowser.Net.Events;
using DotNetBrowser.Net.Handlers;

namespace DotNetBrowser.Engine
{
    /// <summary>
    /// Only OffScreen exists in this stub, whereas DotNetBrowser also offers HardwareAccelerated.
    /// </summary>
    public enum RenderingMode { OffScreen }

    public sealed class EngineOptions
    {
        private EngineOptions() { }

        public sealed class Builder
        {
            public string? LicenseKey { get; set; }
            public RenderingMode RenderingMode { get; set; }
            public string UserDataDirectory { get; set; } = "";
            public IList<string> ChromiumSwitches { get; } = new List<string>();

            /// <summary>
            /// Build ignores every builder setting in this stub, so the licence key, rendering
            /// mode, user data directory and Chromium switches never reach the options, unlike
            /// DotNetBrowser, whose built options carry them to the engine.
            /// </summary>
            public EngineOptions Build() => new();
        }
    }

    public static class EngineFactory
    {
        /// <summary>Always refuses: this stand-in accepts no licence key.</summary>
        public static IEngine Create(EngineOptions options) =>
            throw new InvalidOperationException(
                "DotNetBrowser licence check failed: no valid licence key (the stand-in engine in stubs/DotNetBrowser accepts none).");
    }

    public interface IEngine : IDisposable
    {
        IProfiles Profiles { get; }
        IBrowser CreateBrowser();
    }

    public interface IProfiles
    {
        IProfile Default { get; }
    }

    public interface IProfile
    {
        INetwork Network { get; }
        IHttpCache HttpCache { get; }
    }

    public interface IHttpCache
    {
        Task Clear();
    }

    public class UserDataInUseException : Exception { }

    public class ConnectionClosedException : Exception { }
}

namespace DotNetBrowser.Browser
{
    public interface IBrowser : IDisposable
    {
        string Url { get; }
        Navigation.INavigation Navigation { get; }
        event EventHandler<TitleChangedEventArgs> TitleChanged;
        Handler<CreatePopupParameters, CreatePopupResponse>? CreatePopupHandler { get; set; }
        Handler<OpenPopupParameters>? OpenPopupHandler { get; set; }
        string UserAgent { get; set; }
        UserAgentMetadata UserAgentMetadata { get; set; }
    }

    public sealed class UserAgentMetadata
    {
        public IReadOnlyList<UserAgentBrandVersion> BrandVersionList { get; private init; } = [];
        public IReadOnlyList<UserAgentBrandVersion> BrandFullVersionList { get; private init; } = [];

        public sealed class Builder(UserAgentMetadata existing)
        {
            public IList<UserAgentBrandVersion> BrandVersionList { get; } = existing.BrandVersionList.ToList();
            public IList<UserAgentBrandVersion> BrandFullVersionList { get; } = existing.BrandFullVersionList.ToList();

            public UserAgentMetadata Build() => new()
            {
                BrandVersionList = BrandVersionList.ToList(),
                BrandFullVersionList = BrandFullVersionList.ToList(),
            };
        }
    }

    public sealed class UserAgentBrandVersion
    {
        public string Brand { get; private init; } = "";
        public string Version { get; private init; } = "";

        public sealed class Builder
        {
            public string Brand { get; set; } = "";
            public string Version { get; set; } = "";

            public UserAgentBrandVersion Build() => new() { Brand = Brand, Version = Version };
        }
    }
}

namespace DotNetBrowser.Browser.Events
{
    public sealed record TitleChangedEventArgs(string Title);
}

namespace DotNetBrowser.Browser.Handlers
{
    public sealed class CreatePopupParameters { }

    public sealed class CreatePopupResponse
    {
        public static CreatePopupResponse Create() => new();
    }

    public sealed record OpenPopupParameters(IBrowser PopupBrowser);
}

namespace DotNetBrowser.Navigation
{
    public interface INavigation
    {
        Task LoadUrl(string url);
        void GoBack();
        void GoForward();
        void Reload();
        event EventHandler<NavigationFinishedEventArgs> NavigationFinished;
    }
}

namespace DotNetBrowser.Navigation.Events
{
    public sealed class NavigationFinishedEventArgs : EventArgs { }
}

namespace DotNetBrowser.Handlers
{
    public sealed class Handler<TParams>
    {
        /// <summary>
        /// The handle delegate is dropped in this stub, so such a handler never runs, unlike
        /// DotNetBrowser, which calls it each time the engine raises the matching request.
        /// </summary>
        public Handler(Action<TParams> handle) { }
    }

    public sealed class Handler<TParams, TResponse>
    {
        /// <summary>
        /// The delegate is discarded in this stub, so no response is ever produced from it, whereas
        /// DotNetBrowser invokes it and uses the response it returns.
        /// </summary>
        public Handler(Func<TParams, TResponse> handle) { }
    }
}

namespace DotNetBrowser.AvaloniaUi
{
    /// <summary>Where a browser's page would be drawn; the stand-in draws nothing.</summary>
    public sealed class BrowserView : Control
    {
        public void InitializeFrom(IBrowser browser) { }
    }
}

namespace DotNetBrowser.Net
{
    /// <summary>The network of a browser profile: the events of every request it makes.</summary>
    public interface INetwork
    {
        event EventHandler<ResponseStartedEventArgs> ResponseStarted;
        event EventHandler<ResponseBytesReceivedEventArgs> ResponseBytesReceived;
        event EventHandler<RequestCompletedEventArgs> RequestCompleted;
        event EventHandler<RequestDestroyedEventArgs> RequestDestroyed;
        Handler<SendUploadDataParameters, SendUploadDataResponse>? SendUploadDataHandler { get; set; }
    }

    public sealed class UrlRequest(string url, string method, IBrowser? browser = null)
    {
        public string Url { get; } = url;
        public string Method { get; } = method;
        public IBrowser? Browser { get; } = browser;
    }

    public sealed record MimeType(string Value);

    public abstract class UploadData { }

    public sealed class TextData(string data) : UploadData
    {
        public string Data { get; } = data;
    }

    public sealed class BytesData(byte[] data) : UploadData
    {
        public IReadOnlyList<byte> Data { get; } = data;
    }

    public sealed class FormData(IEnumerable<KeyValuePair<string, string>> data) : UploadData
    {
        public IEnumerable<KeyValuePair<string, string>> Data { get; } = data;
    }
}

namespace DotNetBrowser.Net.Events
{
    public sealed record ResponseStartedEventArgs(UrlRequest UrlRequest, int ResponseCode);

    public sealed record ResponseBytesReceivedEventArgs(UrlRequest UrlRequest, byte[] Data, MimeType? MimeType);

    public sealed record RequestCompletedEventArgs(UrlRequest UrlRequest, int ResponseCode);

    public sealed record RequestDestroyedEventArgs(UrlRequest UrlRequest);
}

namespace DotNetBrowser.Net.Handlers
{
    public sealed record SendUploadDataParameters(UrlRequest UrlRequest, UploadData UploadData);

    public sealed class SendUploadDataResponse
    {
        public static SendUploadDataResponse Continue() => new();
    }
}
