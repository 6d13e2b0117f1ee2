// Stand-in for the device SDK's command-line tools and the device they talk to. One program
// answers as all three tools, told apart by their verbs: the device tool (PsmDeviceForUnity.exe),
// the publishing utility (PublishingUtility.exe) and psp2pubcmd.exe. The device is the folder that
// PSM_DEVICE names, attached while it exists; it holds its serial, the app keys set on it
// (keys/), the installed apps (apps/) and the app that runs (running). Each verb does its plain
// work on the files it is given, and exits with 2 and a reason on bad input.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;

static class SdkTool
{
    class Failure : Exception
    {
        public Failure(string message) : base(message) {}
    }

    static int Main(string[] args)
    {
        try
        {
            if (args.Length == 0)
                throw new Failure("no verb given");
            return Run(args[0], args.Skip(1).ToArray());
        }
        catch (Exception e)
        {
            Console.Error.WriteLine((args.Length > 0 ? args[0] : "") + ": " + e.Message);
            return 2;
        }
    }

    static int Run(string verb, string[] a)
    {
        switch (verb)
        {
            // The device tool
            case "-compile_metadata":
                Need(a, 2, "-compile_metadata info xml [-ignore_image]");
                CompileMetadata(a[0], a[1], a.Contains("-ignore_image"));
                return 0;
            case "-encrypt_directory":
                Need(a, 5, "-encrypt_directory out in publisherKey hostKey list");
                EncryptDirectory(a[0], a[1], a[2], a[3], a[4]);
                return 0;
            case "-create_package":
                Need(a, 2, "-create_package out edata");
                Zip(a[1], a[0]);
                Console.WriteLine("created " + a[0]);
                return 0;
            case "-list_devices":
                if (DeviceFolder() != null)
                    Console.WriteLine(Path.GetFileName(DeviceFolder()));
                return 0;
            case "-serial":
                Need(a, 1, "-serial device");
                Console.WriteLine(Serial(Device(a[0])));
                return 0;
            case "-start_server":
                File.WriteAllText(ServerFile(), "running");
                Console.WriteLine("server started");
                return 0;
            case "-server_status":
                Console.WriteLine(File.Exists(ServerFile()) ? "running" : "stopped");
                return 0;
            case "-set_appexekey":
                Need(a, 2, "-set_appexekey device targetAppsKey");
                SetAppexekey(Device(a[0]), a[1]);
                return 0;
            case "-check_appexekey":
                Need(a, 6, "-check_appexekey device project server proxy port publisherKey");
                Existing(a[5]);
                Console.WriteLine(File.Exists(Path.Combine(Device(a[0]), "keys", a[1] + ".ktapp")) ? "0" : "1");
                Console.WriteLine("server " + a[2] + ", proxy " + a[3] + ":" + a[4]);
                return 0;
            case "-kill":
                Need(a, 1, "-kill device");
                File.Delete(Path.Combine(Device(a[0]), "running"));
                Console.WriteLine("killed the running app");
                return 0;
            case "-install":
                Need(a, 3, "-install device package name");
                Install(Device(a[0]), a[1], a[2]);
                return 0;
            case "-launch_unity":
                Need(a, 2, "-launch_unity device name");
                var device = Device(a[0]);
                Existing(Path.Combine(device, "apps", a[1]));
                File.WriteAllText(Path.Combine(device, "running"), a[1]);
                Console.WriteLine("launched " + a[1]);
                return 0;

            // The publishing utility
            case "--generate_app_xml":
                Need(a, 1, "--generate_app_xml appXml --unity_runtime_version version");
                GenerateAppXml(a[0], Option(a, "--unity_runtime_version"));
                return 0;
            case "--update_app_xml":
                Need(a, 1, "--update_app_xml appXml --unity_runtime_version version");
                var updated = LoadApplication(a[0]);
                updated.SetAttribute("runtime_version", Option(a, "--unity_runtime_version"));
                updated.OwnerDocument.Save(a[0]);
                Console.WriteLine("updated " + a[0]);
                return 0;
            case "--validation_check":
            case "--load":
                Need(a, 1, verb + " appXml");
                LoadApplication(a[0]);
                Console.WriteLine((verb == "--load" ? "loaded " : "valid: ") + a[0]);
                return 0;
            case "--master_schema_check_unity":
                Need(a, 1, verb + " appXml");
                if (LoadApplication(a[0]).GetAttribute("version").Length == 0)
                    throw new Failure(a[0] + ": a master package needs the application's version");
                Console.WriteLine("master schema valid: " + a[0]);
                return 0;
            case "--unity_master_package":
                Need(a, 1, "--unity_master_package stagingArea --output_filename name");
                var master = Path.Combine(a[0], Option(a, "--output_filename") + ".psmp");
                Zip(Path.Combine(a[0], "Application-unsigned"), master);
                Console.WriteLine("created " + master);
                return 0;
            case "--update_keys":
            case "--regenerate_keys":
                Need(a, 2, verb + " serial project");
                return MakeKeys(a[0], a[1], verb == "--regenerate_keys");

            // psp2pubcmd
            case "-sc":
                Need(a, 2, "-sc sfx sfo");
                var sfx = new XmlDocument();
                sfx.Load(a[0]);
                var parameters = sfx.SelectNodes("//param").Cast<XmlElement>().Select(p => p.GetAttribute("key") + "=" + p.InnerText).ToArray();
                if (parameters.Length == 0)
                    throw new Failure(a[0] + " holds no param");
                File.WriteAllLines(a[1], parameters);
                Console.WriteLine("created " + a[1]);
                return 0;
            case "-svf":
                Need(a, 1, "-svf sfo");
                var lines = File.ReadAllLines(a[0]);
                if (lines.Length == 0 || lines.Any(l => l.IndexOf('=') < 1))
                    throw new Failure(a[0] + " is no param.sfo");
                Console.WriteLine("verified " + a[0]);
                return 0;
            case "-gfa":
                Need(a, 3, "-gfa path name gp4p");
                Existing(a[0]);
                File.AppendAllText(Existing(a[2]), a[1] + "|" + Path.GetFullPath(a[0]) + "\n");
                return 0;
            case "-c":
                Need(a, 2, "-c gp4p pkg");
                CreatePkg(a[0], a[1]);
                return 0;
        }
        throw new Failure("unknown verb");
    }

    static void Need(string[] args, int count, string usage)
    {
        if (args.Length < count)
            throw new Failure("usage: " + usage);
    }

    static string Option(string[] args, string name)
    {
        var at = Array.IndexOf(args, name);
        if (at < 0 || at + 1 >= args.Length)
            throw new Failure(name + " is missing");
        return args[at + 1];
    }

    static string Existing(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
            throw new Failure(path + " does not exist");
        return path;
    }

    static void Zip(string folder, string archive)
    {
        Existing(folder);
        File.Delete(archive);
        ZipFile.CreateFromDirectory(folder, archive);
    }

    static string RandomHex(int bytes)
    {
        var data = new byte[bytes];
        using (var random = RandomNumberGenerator.Create())
            random.GetBytes(data);
        return BitConverter.ToString(data).Replace("-", "");
    }

    // The manifest's root "application" element, which must name the project.
    static XmlElement LoadApplication(string path)
    {
        var xml = new XmlDocument();
        xml.Load(path);
        var application = xml.DocumentElement;
        if (application.Name != "application" || application.GetAttribute("project_name").Length == 0)
            throw new Failure(path + ": the root must be an application element with a project_name");
        return application;
    }

    static void GenerateAppXml(string path, string runtimeVersion)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        var images = new[] { "icon_128x128", "icon_256x256", "icon_512x512", "splash_854x480" };
        File.WriteAllText(path, string.Format(
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
            "<application project_name=\"_PSM_DEFAULT_\" version=\"1.00\" runtime_version=\"{0}\">\n" +
            "  <images>\n{1}  </images>\n</application>\n",
            runtimeVersion, string.Concat(images.Select(i => "    <" + i + " value=\"" + i + ".png\" />\n"))));
        Console.WriteLine("generated " + path);
    }

    // app.info: the application's attributes and every valued element under it, one name=value
    // a line. Without ignoreImage, each image must stand beside app.xml.
    static void CompileMetadata(string info, string appXml, bool ignoreImage)
    {
        var application = LoadApplication(appXml);
        if (!ignoreImage)
        {
            foreach (XmlElement image in application.SelectNodes("images/*"))
                Existing(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(appXml)), image.GetAttribute("value")));
        }
        var entries = application.Attributes.Cast<XmlAttribute>().Select(at => at.Name + "=" + at.Value)
            .Concat(application.SelectNodes(".//*[@value]").Cast<XmlElement>().Select(e => e.Name + "=" + e.GetAttribute("value")));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(info)));
        File.WriteAllLines(info, entries.ToArray());
        Console.WriteLine("compiled " + appXml + " into " + info);
    }

    // Copies <in>/Application to <out>/Application; the list's SignedAndEncrypted entries are
    // XORed with a hash of both keys.
    static void EncryptDirectory(string outDir, string inDir, string publisherKey, string hostKey, string list)
    {
        byte[] key;
        using (var sha = SHA256.Create())
            key = sha.ComputeHash(File.ReadAllBytes(publisherKey).Concat(File.ReadAllBytes(hostKey)).ToArray());

        var source = Existing(Path.Combine(inDir, "Application"));
        var encrypted = new HashSet<string>();
        foreach (var line in File.ReadAllLines(list).Where(l => l.Trim().Length > 0))
        {
            var entry = line.Split(new[] { ", " }, StringSplitOptions.None);
            if (entry.Length != 2 || (entry[1] != "Plain" && entry[1] != "SignedAndEncrypted"))
                throw new Failure(list + ": bad entry '" + line + "'");
            Existing(Path.Combine(source, entry[0]));
            if (entry[1] == "SignedAndEncrypted")
                encrypted.Add(Path.GetFullPath(Path.Combine(source, entry[0])));
        }

        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(outDir, "Application", file.Substring(source.Length + 1));
            var data = File.ReadAllBytes(file);
            if (encrypted.Contains(Path.GetFullPath(file)))
            {
                for (var i = 0; i < data.Length; i++)
                    data[i] ^= key[i % key.Length];
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllBytes(target, data);
        }
        Console.WriteLine("encrypted " + encrypted.Count + " files into " + outDir);
    }

    static string DeviceFolder()
    {
        var folder = Environment.GetEnvironmentVariable("PSM_DEVICE");
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            return null;
        return Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
    }

    static string Device(string id)
    {
        var folder = DeviceFolder();
        if (folder == null || Path.GetFileName(folder) != id)
            throw new Failure("device " + id + " is not attached");
        return folder;
    }

    static string Serial(string device)
    {
        var file = Path.Combine(device, "serial");
        if (!File.Exists(file))
            File.WriteAllText(file, RandomHex(8));
        return File.ReadAllText(file).Trim();
    }

    static string ServerFile()
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.running");
    }

    // The target key of a project lies at TargetAppsKey/<project>/<serial>.ktapp.
    static void SetAppexekey(string device, string targetAppsKey)
    {
        var project = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(Existing(targetAppsKey))));
        Directory.CreateDirectory(Path.Combine(device, "keys"));
        File.Copy(targetAppsKey, Path.Combine(device, "keys", project + ".ktapp"), true);
        Console.WriteLine("set the application key of " + project);
    }

    static void Install(string device, string package, string name)
    {
        var app = Path.Combine(device, "apps", name);
        if (Directory.Exists(app))
            Directory.Delete(app, true);
        ZipFile.ExtractToDirectory(Existing(package), app);
        Console.WriteLine("installed " + name);
    }

    // Makes the missing keys under the user's application data, or all of them anew; exits with
    // 1 when there was none to make.
    static int MakeKeys(string serial, string project, bool anew)
    {
        if (serial.Length == 0 || project.Length == 0)
            throw new Failure("a serial and a project are needed");
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SCE", "PSM Publishing Utility");
        var keys = new[] { "PublisherKey/kdev.p12", "HostAppsKey/" + project + ".khapp",
            "DeviceSeed/" + serial + ".seed", "TargetAppsKey/" + project + "/" + serial + ".ktapp" };
        var made = 0;
        foreach (var key in keys.Select(k => Path.Combine(root, k)))
        {
            if (!anew && File.Exists(key))
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(key));
            File.WriteAllText(key, RandomHex(32));
            Console.WriteLine("made " + key);
            made++;
        }
        return made == 0 ? 1 : 0;
    }

    // The package holds each entry that -gfa added to the project file, folders with their files.
    static void CreatePkg(string gp4p, string pkg)
    {
        var entries = File.ReadAllLines(gp4p).Where(l => l.Contains("|")).Select(l => l.Split('|')).ToArray();
        if (entries.Length == 0)
            throw new Failure(gp4p + " has no entries");
        File.Delete(pkg);
        using (var zip = ZipFile.Open(pkg, ZipArchiveMode.Create))
        {
            foreach (var entry in entries)
            {
                if (File.Exists(entry[1]))
                    zip.CreateEntryFromFile(entry[1], entry[0]);
                else
                    foreach (var file in Directory.GetFiles(Existing(entry[1]), "*", SearchOption.AllDirectories))
                        zip.CreateEntryFromFile(file, entry[0] + "/" + file.Substring(entry[1].Length + 1));
            }
        }
        Console.WriteLine("created " + pkg + " with " + entries.Length + " entries");
    }
}
