using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace TORLANO;

public static class Platform {
    public static bool IsWindows => RuntimeInformation.IsOSPlatform( OSPlatform.Windows );
    public static bool IsLinux => RuntimeInformation.IsOSPlatform( OSPlatform.Linux );
    public static bool IsMacOS => RuntimeInformation.IsOSPlatform( OSPlatform.OSX );

    /// <summary>
    /// Runs once when the module loads, before any code uses Urho, so the working directory and
    /// encoding provider are ready first.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize() {
        // Urho3D.Runtime uses the current directory, but a managed application
        // launched from an IDE or wrapper may start in an unrelated directory.
        Directory.SetCurrentDirectory( AppContext.BaseDirectory );

        // ExcelDataReader can read legacy .xls files, which rely on code pages.
        Encoding.RegisterProvider( CodePagesEncodingProvider.Instance );

        // Some Windows systems with Microsoft GameInput installed may trigger a
        // native STATUS_HEAP_CORRUPTION while SDL enumerates broken joysticks.
        // This does not disable standard keyboard, mouse, or XInput controllers.
        if ( Environment.GetEnvironmentVariable( "SDL_JOYSTICK_HIDAPI" ) is null ) {
            Environment.SetEnvironmentVariable( "SDL_JOYSTICK_HIDAPI", "0" );
        }
    }
}
