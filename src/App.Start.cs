/*
 * Starts the app in code, without generated XAML start code. It exits early, after logging, when
 * the install lock is not satisfied. The `--vlc-smoke` switch runs a VLC check instead of the UI.
 * Otherwise it starts WinUI with a dispatcher-queue synchronization context and the XAML controls
 * resources. XAML type lookups are forwarded to the controls metadata provider.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace GalriTo;

/// <summary>The code-only start that a XAML app's generated half would hold.</summary>
public partial class App : IXamlMetadataProvider
{
    private readonly XamlControlsXamlMetaDataProvider _metadata = new();

    [STAThread]
    private static void Main(string[] args)
    {
        if (!InstallLock.IsSatisfied())
        {
            CrashLog.Write($"Install lock not satisfied: {InstallLock.RegistryPath} does not register {AppContext.BaseDirectory}");
            return;
        }

        if (args.Contains("--vlc-smoke"))
        {
            Playback.VlcNative.RunSmoke();
            return;
        }

        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            // This is set before the App is created, so UI code that awaits without
            // ConfigureAwait(false) resumes on the UI thread.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            var app = new App();
            app.Resources.MergedDictionaries.Add(new XamlControlsResources());
        });
    }

    public IXamlType GetXamlType(Type type) => _metadata.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => _metadata.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => _metadata.GetXmlnsDefinitions();
}
