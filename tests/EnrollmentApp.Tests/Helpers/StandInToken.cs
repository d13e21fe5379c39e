/*
 * Creates an isolated SoftHSM token store for each instance and loads the token library from the
 * repository through the app's own Pkcs11Interop factories. It exposes the library, its slots, and
 * AppPkcsTokenDevice objects built over them. Configuration reaches the native library only
 * through process environment variables, which are global. For that reason the assembly attribute
 * below turns off test parallelization. The link-mode flags handed to the constructor control how
 * the library reports link mode. Dispose unloads the library before removing the token folder.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using EnrollmentApp.Core.OS;
using EnrollmentApp.Core.Pkcs;
using EnrollmentApp.Core.Pkcs.Interop.HighLevel.Factories;
using EnrollmentApp.Core.Pkcs.Vendor;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Factories80 = Net.Pkcs11Interop.HighLevelAPI80.Factories;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EnrollmentApp.Tests.Helpers;

/// <summary>
/// A fresh SoftHSM token under its own SOFTHSM2_CONF, opened through the token stand-in with the
/// project's own factories, as DESIGN 4 says to build them on this machine.
/// </summary>
public sealed class StandInToken : IDisposable
{
    public static readonly string SoPin = new('0', 48);
    /// <summary>
    /// The user PIN that every test token is initialized with, and the one most tests log in with.
    /// </summary>
    public const string UserPin = "Token357";

    /// <summary>
    /// Resolved once, when the type is first used.
    /// </summary>
    public static string RepositoryRoot { get; } = FindRoot();
    public static string LibraryPath => Path.Combine(RepositoryRoot, "stubs", "token", "libtoken-standin.so");

    static StandInToken()
    {
        // Pkcs11Interop asks for "libdl", which glibc ships only as libdl.so.2.
        NativeLibrary.SetDllImportResolver(typeof(Net.Pkcs11Interop.Common.Platform).Assembly, (name, assembly, path) =>
            name == "libdl" ? NativeLibrary.Load("libdl.so.2") : IntPtr.Zero);
    }

    /// <summary>
    /// Each instance gets its own temporary directory, so tokens from earlier tests never show up
    /// in later ones.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("standin-token").FullName;

    public IPkcs11Library Library { get; }
    public IList<ISlot> Slots { get; }
    public ISlot Slot => Slots[0];

    /// <summary>
    /// Passing `tokens` greater than one initializes that many tokens. Each `--free` call takes the
    /// next uninitialized slot.
    /// </summary>
    public StandInToken(LinkModeFlags link = LinkModeFlags.NotPresent, int tokens = 1)
    {
        Directory.CreateDirectory(Path.Combine(_folder, "tokens"));
        var config = Path.Combine(_folder, "softhsm2.conf");
        // The config puts the token store inside the instance folder, with file objects and
        // error-only logging.
        File.WriteAllText(config, $"directories.tokendir = {_folder}/tokens\nobjectstore.backend = file\nlog.level = ERROR\n");
        SetEnvironment("SOFTHSM2_CONF", config);
        // The flags are passed to the native library as a decimal number.
        SetEnvironment("TOKEN_STANDIN_LINK", ((ulong)link).ToString());
        for (var i = 0; i < tokens; i++)
            Run("softhsm2-util", $"--init-token --free --label Test --so-pin {SoPin} --pin {UserPin}");

        // An 8-byte native ulong matches the Factories80 types. Those belong to the Pkcs11Interop
        // high-level API for 8-byte CK_ULONG.
        var osInformation = new OSInformation { FriendlyName = "Linux", NativeULongSize = 8, StructPackingSize = 0 };
        var factories = new Pkcs11InteropFactories(
            new AppPkcsLibraryFactory(osInformation),
            new AppPkcsSlotFactory(new Factories80.SlotFactory()),
            new AppPkcsSessionFactory(new Factories80.SessionFactory()),
            new Factories80.ObjectAttributeFactory(),
            new Factories80.ObjectHandleFactory(),
            new Factories80.MechanismFactory(),
            new Factories80.MechanismParamsFactory());
        // The environment variables above must already be set at this point, since the library
        // reads them when it loads.
        Library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, LibraryPath, AppType.MultiThreaded);
        // Only slots that hold a token are listed. Their order is the index that CreateDevice
        // takes.
        Slots = Library.GetSlotList(SlotsType.WithTokenPresent);
    }

    /// <summary>
    /// Every call returns a new device object over the same slot. A test can therefore check token
    /// state through a device that has no cached state.
    /// </summary>
    public AppPkcsTokenDevice CreateDevice(int slot = 0) =>
        new(Slots[slot], null, Slots[slot], new PkcsDeviceOptions { KeyLabel = "S8_Key", DataObjectApplicationId = "TELTENEX" }) { Name = "Stand-in token" };

    // Native code reads the process environment, which Environment.SetEnvironmentVariable leaves alone.
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int NativeSetEnvironment(string name, string value, int overwrite);

    /// <summary>
    /// Both the managed and the native environment are set. Managed code calling
    /// Environment.GetEnvironmentVariable and the native library then see the same value.
    /// </summary>
    private static void SetEnvironment(string name, string value)
    {
        Environment.SetEnvironmentVariable(name, value);
        NativeSetEnvironment(name, value, 1);
    }

    /// <summary>
    /// Any non-zero exit code becomes an exception that carries the tool's standard error output.
    /// </summary>
    public static void Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{file} failed: {process.StandardError.ReadToEnd()}");
    }

    /// <summary>
    /// Walks up from the test binaries to the first directory holding the solution file. If none
    /// exists, Parent becomes null and the loop throws.
    /// </summary>
    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory!.FullName, "EnrollmentApp.sln")))
            directory = directory.Parent;
        return directory.FullName;
    }

    public void Dispose()
    {
        // The library is released first, so the token files are no longer in use when the folder
        // is deleted.
        Library.Dispose();
        Directory.Delete(_folder, true);
    }
}
