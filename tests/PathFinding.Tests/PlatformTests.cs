using System;
using System.IO;
using System.Text;
using TORLANO;
using Xunit;

namespace PathFinding.Tests;

public class PlatformTests {
    [Fact]
    public void StartUpPreparesTheProcess() {
        // Touching Platform loads the library, whose module initializer runs first.
        Assert.Equal( new[] { OperatingSystem.IsWindows(), OperatingSystem.IsLinux(), OperatingSystem.IsMacOS() }, new[] { Platform.IsWindows, Platform.IsLinux, Platform.IsMacOS } );
        Assert.Equal( new byte[] { 0xE9 }, Encoding.GetEncoding( 1252 ).GetBytes( "é" ) );
        Assert.NotNull( Environment.GetEnvironmentVariable( "SDL_JOYSTICK_HIDAPI" ) );

        // The test host already starts in the program's folder, so start-up runs again from elsewhere.
        Directory.SetCurrentDirectory( Path.GetTempPath() );
        Platform.Initialize();
        Assert.Equal( Path.TrimEndingDirectorySeparator( AppContext.BaseDirectory ), Directory.GetCurrentDirectory() );
    }
}
