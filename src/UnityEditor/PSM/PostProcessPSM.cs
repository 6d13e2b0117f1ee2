/*
 * Runs after a PSM player build and turns the staging area into one of several outputs: an
 * unsigned Application folder, an EndUserRuntime QA package, a master package, or an encrypted
 * development package that can be installed and launched on a device. PostProcess drives every
 * step. It builds the Application folder and an encryption list, prepares app.xml through the
 * publishing utility, and compiles metadata, then branches on the build subtarget. Key files live
 * under the user's application-data folder. When one is missing, UpdateKeys is asked to create it,
 * and that call may prompt for a device. External tools run through PublishingUtility, RunCommand
 * and PsmDeviceTool, and most calls advance one shared ProgressHelper whose bar can cancel the
 * build.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using UnityEditor;
using UnityEditor.Modules;
using UnityEditor.PSM;
using UnityEditor.Utils;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace UnityEditor.PSM
{
internal class PostProcessPSM : IBuildPostprocessor
{
	/// <summary>
	/// Progress step whose title, message and bar value are fixed when it is built. Callers pass
	/// progress.Advance() into the constructor, so the shared counter moves at construction, not
	/// when Show runs. Show is handed to the command runners as their waiting callback and ignores
	/// its Program argument. A click on the bar's cancel button becomes a ProcessAbortedException
	/// carrying the title.
	/// </summary>
	class Progress
	{
		string m_Title;
		string m_Message;
		float m_Value;

		public Progress(string title, string message, float val)
		{
			m_Title = title;
			m_Message = message;
			m_Value = val;
		}

		public void Show(Program program)
		{
			if (EditorUtility.DisplayCancelableProgressBar(m_Title, m_Message, m_Value))
				throw new ProcessAbortedException(m_Title);
		}
	}

	/// <summary>
	/// Project-relative folder holding the user's app.xml, which PostProcess reads, updates or
	/// generates before copying it into the staging area.
	/// </summary>
	const string PSMPlugins = "Assets/Plugins/PSM";

	/// <summary>
	/// Relative paths that are joined onto appData. PublisherKey holds kdev.p12, HostAppsKey holds
	/// &lt;project&gt;.khapp, DeviceSeed holds &lt;serial&gt;.seed, and TargetAppsKey holds
	/// &lt;project&gt;/&lt;serial&gt;.ktapp.
	/// </summary>
	const string publisherKeyPath = "SCE/PSM Publishing Utility/PublisherKey";
	const string hostAppsKeyPath = "SCE/PSM Publishing Utility/HostAppsKey";
	const string deviceSeedPath = "SCE/PSM Publishing Utility/DeviceSeed";
	const string targetAppsKeyPath = "SCE/PSM Publishing Utility/TargetAppsKey";
	const string appConfig = "SCE/PSM Publishing Utility/AppConfigForUnity.xml";
	/// <summary>
	/// Passed as --unity_runtime_version whenever the publishing utility updates, generates or
	/// loads app.xml.
	/// </summary>
	const string unityRuntimeVersion = "05.0.0.0";

	PsmTools sdkTools;

	/// <summary>
	/// Shared step counter for every Progress built by this instance. PostProcess resets its total
	/// before the build steps begin.
	/// </summary>
	ProgressHelper progress = new ProgressHelper();

	string appData;

	/// <summary>
	/// Read once in the constructor and passed as-is to -check_appexekey. A missing server or an
	/// unused proxy is sent as the literal "null" (port "0") rather than left out, so the tool
	/// always receives the same argument positions.
	/// </summary>
	string serverName;
	string proxyServer;
	string proxyPort;
	/// <summary>
	/// Single-entry array handed to PsmDeviceTool.Run in CheckAppexekey. It holds the configured
	/// server name, or a null entry when none is set.
	/// </summary>
	string[] argMask;

	/// <summary>
	/// Construction fails fast: a missing SDK install or a tools version below the required one
	/// throws before any build work starts.
	/// </summary>
	public PostProcessPSM()
	{
		progress.Reset(1.0f);		
		sdkTools = PsmTools.GetInstanceOrThrowException();
		sdkTools.DumpDiagnostics();
		// Make sure our local version is atleast the version we expect
		EnsureSDKToolsVersion(1, 1, 0, 4);

		// Roaming application-data folder. Every key path and the publishing utility's config file
		// are rooted here.
		appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
		PublishingUtility.UserConfigData userConfigData = new PublishingUtility.UserConfigData();
		userConfigData.Load(Path.Combine(appData, appConfig));
		
		serverName = EditorPrefs.GetString("PSM_SEN_NP");
		
		// Both ternaries test the same proxy flag, so address and port are either both taken from
		// the config or both replaced by "null" and "0".
		proxyServer = userConfigData.proxy_setting == global::PublishingUtility.UserConfigData.ProxySettingType.UseProxy ? userConfigData.proxy_address : "null";
		proxyPort = userConfigData.proxy_setting == global::PublishingUtility.UserConfigData.ProxySettingType.UseProxy ? userConfigData.port : "0";
		
		// An empty preference value, which is also what GetString returns for an unset key,
		// becomes "null" to match the proxy placeholders.
		if (serverName.Length == 0)
			serverName = "null";
		
		argMask = new string[] { (serverName == "null") ? null : serverName};
	}

	/// <summary>
	/// Ensures the SDK tools version.
	/// </summary>
	/// <returns><c>true</c>, if the SDK tools version is equal to or greater than the specified version<c>false</c> if not.</returns>
	bool EnsureSDKToolsVersion(int minMajor, int minMinor, int minDot, int minBugfix)
	{
		var versions = sdkTools.ToolsVersion();
		var ver = new int[4] { 0, 0, 0, 0 };
		var splitVersions = System.Text.RegularExpressions.Regex.Split(versions, "\\.");
		if (splitVersions.Length == 4)
		{
			ver[0] = System.Convert.ToInt32(splitVersions[0]);
			ver[1] = System.Convert.ToInt32(splitVersions[1]);
 			ver[2] = System.Convert.ToInt32(splitVersions[2]);
 			ver[3] = System.Convert.ToInt32(splitVersions[3]);
		}
		
		bool ok = false;
		if (ver[0] > minMajor)
			ok = true;
		else if (ver[0] == minMajor)
		{
			if (ver[1] > minMinor)
				ok = true;
			else if (ver[1] == minMinor)
			{
				if (ver[2] > minDot)
					ok = true;
				else if (ver[2] == minDot)
				{
					// An equal last field counts as meeting the minimum, so an exact match passes.
					if (ver[3] > minBugfix)
						ok = true;
					else if (ver[3] == minBugfix)
						ok = true;
				}
			}
		}
		
		if (!ok)
		{
			// The message shows both the parsed fields and the raw string, which differ when the
			// raw string did not split into four parts.
			throw new UnityException("UnityForPSM version mismatch!\n" +
				" Expected " +
				minMajor + "." + minMinor + "." + minDot + "." + minBugfix +
				" or newer - got " +
				ver[0] + "." + ver[1] + "." + ver[2] + "." + ver[3] +
				" (" + versions + ")");
		}
		
		return ok;
	}

	/// <summary>
	/// Common steps run first: streaming assets, the edata list, the Application folder, app.xml
	/// preparation, icons, and metadata compiled into Application/app.info. The subtarget then
	/// picks the exit. Staging without live-dev or QA tools copies an unsigned folder out. Staging
	/// with QA tools builds a .pkg. Master builds a master package. Anything else is encrypted into
	/// a .psdp and, with auto-run, installed and launched.
	/// </summary>
	public void PostProcess(BuildTarget target, BuildOptions options, string installPath, string stagingAreaData, string stagingArea, string playerPackage, string stagingAreaDataManaged, RuntimeClassRegistry usedClassRegistry)
	{
		var eurPath = Path.Combine(playerPackage, "EndUserRuntime");
		var ptPath = Path.Combine(playerPackage, "Publishing Tools");
		bool isDebug = (PSMBuildSubtarget.Development == EditorUserBuildSettings.psmBuildSubtarget);
		bool isMaster = (PSMBuildSubtarget.Master == EditorUserBuildSettings.psmBuildSubtarget);
		bool isStaged = (PSMBuildSubtarget.Staging == EditorUserBuildSettings.psmBuildSubtarget);
		// The QA path is chosen only by both folders existing in the player package, not by any
		// setting.
		bool isQAReady = Directory.Exists(eurPath) && Directory.Exists(ptPath);
		bool isDevelopment = 0 != (options & BuildOptions.Development);
		bool buildAndRun = BuildOptions.AutoRunPlayer == (options & BuildOptions.AutoRunPlayer);
		// InstallInBuildFolder acts as live development mode. Keys are looked up without a device,
		// and the encrypted Application ends up in the DevAssistant folder.
		bool isLiveDevMode = 0 != (options & BuildOptions.InstallInBuildFolder);

		PostprocessBuildPlayer.InstallStreamingAssets(stagingAreaData);

		// The build-and-run path makes more tool calls, hence 13 steps instead of 5.
		progress.Reset(!buildAndRun ? 5 : 13); // DISPLAY PROGRESS DIALOG

		// Make an "edata_list.txt" containing the list of the files and directories in paired of
		// encryption type at the root of the staging area.
		var edataList = CreateEdataList(stagingArea);

		// The edata list above is written before this move, so it reflects the staging
		// subdirectories as they stood at that moment.
		var applicationData = CreateApplicationFolder(stagingArea, stagingAreaData); // MOVE FILES FROM STAGINGAREADATA INTO STAGINGAREA//APPLICATION (ALSO CREATES FOLDERS AS NECESSARY)

		// Check if the app.xml is in the project directory, and then update it (or generate it):
		var appXml = Path.Combine(PSMPlugins, "app.xml");
		// A project app.xml is always used when present. Without one, Development and QA builds
		// skip generation, and CopyAppXml then falls back to the player package's
		// Resources/app.xml.
		if (File.Exists(appXml))
		{
			UpdateAppXml(appXml);
		}
		else if (!isDebug && !isQAReady)
		{
			GenerateAppXml(appXml);
		}

		// Master builds get the master schema check, and Staging builds outside the QA path get
		// the validation check. Development builds get neither. Both checks read the project copy
		// under PSMPlugins.
		if (isMaster)
		{
			CheckMasterSchema(appXml);
		}
		else if (isStaged && !isQAReady)
		{
			ValidateSchema(appXml);
		}

 		// Saves the chosen app.xml into the staging root as the working copy. The update and
 		// metadata compile that follow touch only this copy.
 		var appXmlInput = CopyAppXml(Path.Combine(stagingArea, "app.xml"), playerPackage, appXml);
 
   		var appInfo = Path.Combine(applicationData, "app.info");
  		
 		// The staged copy is updated again because it may have come from the Resources fallback,
 		// which the project-side update never touched.
 		UpdateAppXml(appXmlInput);
  		
   		// Make sure to copy all our icons to the staging area...
   		var resDir = Path.Combine(playerPackage, "Resources");
   		// Only .png files directly in Resources are copied, and an icon already present in the
   		// staging root is kept.
   		var icons = Directory.GetFiles(resDir, "*.png");
   		foreach (var i in icons)
   		{
   			var fileName = Path.GetFileName(i);
   			var dest = Path.Combine(stagingArea, fileName);
  			if (!File.Exists(dest))
			{
 				FileUtil.CopyFileOrDirectory(i, dest);
 			}
  		}	
  		
  		// Make sure to compile our meta-data so we can modify our exported app.info (executable) in the staging area
  		var projectName = CompileMetadata(appXmlInput, appInfo);

		// Plain Staging builds stop here without encryption or signing. The install path receives
		// Application-unsigned plus the top-level staging files.
		if (isStaged && !isLiveDevMode && !isQAReady)
		{
			// Copy contents to the install path
			OutputUnsignedApplicationFolder(stagingArea, applicationData, installPath);
			return;
		}

		// The QA path builds an EndUserRuntime tree in the staging area and encrypts the
		// unencrypted managed assemblies with a throwaway key. It then swaps in the QA modules,
		// creates param.sfo, adds every entry to a .gp4p project and builds a .pkg under
		// installPath/package. Command.Run throws on a failed tool, which aborts the remaining
		// steps.
		if (isStaged && isQAReady)
		{
			EditorUtility.DisplayDialog("EndUserRuntimeQA", "This will create an EndUserRuntime QA package", "Ok");

			// These fixed names pin the QA package to a single title.
			var gp4pProject = "EndUserRuntime-PCSI00010.gp4p";
			var packageName = "IP9100-PCSI00010_00-UNITYRUNTIME0000";

			// MAKE SURE THE EUR IS IN THE FOLDER
			eurPath = Path.Combine(stagingArea, "EndUserRuntime").Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
			// From here on, eurPath points at this staged copy, which the following steps modify;
			// the player package itself is left untouched.
			FileUtil.CopyFileOrDirectory(Path.Combine(playerPackage, "EndUserRuntime"), Path.Combine(stagingArea, "EndUserRuntime"));	

			// MAKE SURE WE COPY THE GP4P FILE TOO
			FileUtil.CopyFileOrDirectory(Path.Combine(playerPackage, gp4pProject), Path.Combine(stagingArea, gp4pProject));

			// IT'S IMPORTANT TO CHANGE THE CONTRUCTION OF APPLICATION HERE TO USE THE
			// ORIGINAL MANAGED DLL'S VERSUS THE ENCRYPTED ONES.
			FileUtil.MoveFileOrDirectory(Path.Combine(eurPath, "managed-orig"), Path.Combine(applicationData, "managed"));

			// From here on, gp4pProject is the staged file that every -gfa call edits and the -c
			// call reads.
			gp4pProject = Path.Combine(stagingArea, gp4pProject);
			// The list written at the start covers the whole staging area. It is replaced by one
			// built from the Application folder alone and moved to the same edata_list.txt path,
			// so the encrypt call reads the new contents.
			FileUtil.DeleteFileOrDirectory(edataList);
			FileUtil.MoveFileOrDirectory(CreateEdataList(applicationData), edataList);

			// Create a dummy private key to use as the host's application key for the purposes
			// of encrypting the host's application, since the the resulting executable will
			// run on the host, rather than on the recipient's machine during signing/gp4 file
			// generation. The exact name of this dummy private key is not important and can
			// be anything.
			var dummyHostKey = Path.Combine(stagingArea, "dummy.key");
			System.IO.File.WriteAllText(dummyHostKey, "-dummy-");

			// Encrypt staging area data using the Dummy host keys for the (new, nonzero, PC)
			// application.
			var contents = Path.GetFullPath(Path.Combine(eurPath, "contents"));
			// Output goes into EndUserRuntime/contents. The dummy key fills both key slots, which
			// EncryptDirectory fills with the publisher and host keys.
			var dummyHostKeyArg = string.Format("\"{0}\"", Path.GetFullPath(dummyHostKey));
			// The encryptor is the copy bundled in the player package's Publishing Tools, run
			// directly through RunCommand.
			var psmDevicePath = Path.Combine(ptPath, Path.Combine("lib", "PsmDeviceForUnity.exe"));

			var encryptContentStandardArgs = new string[] { "-encrypt_directory",
				string.Format("\"{0}\"", contents),
				string.Format("\"{0}\"", Path.GetFullPath(stagingArea)), dummyHostKeyArg, dummyHostKeyArg,
				string.Format("\"{0}\"", Path.GetFullPath(edataList)) };

			var encryptSetContent = RunCommand(psmDevicePath, encryptContentStandardArgs,
				new Progress("Encrypting application data",
					"Encrypting application data...",
					progress.Advance()).Show, "Error");

			Debug.Log(encryptSetContent);

			// The encrypted tree mirrors the staging layout under contents. The managed assemblies
			// therefore land at contents/Application/managed and are moved up to
			// EndUserRuntime/managed.
			var actualPath = Path.Combine(contents, Path.Combine("Application", "managed"));
			FileUtil.MoveFileOrDirectory(actualPath, Path.Combine(eurPath, "managed"));

			// Each module-qa file overwrites the module file whose name matches once every "-QA"
			// is removed, so libx-QA.bin replaces module/libx.bin. The emptied folder is then
			// deleted so it is not packaged.
			var qaModules = Directory.GetFiles(Path.Combine(eurPath, "module-qa"));
			foreach (var m in qaModules)
			{
				var targetName = Path.GetFileName(m).Replace("-QA", string.Empty);
				var targetFile = Path.Combine(Path.Combine(eurPath, "module"), targetName);
				FileUtil.DeleteFileOrDirectory(targetFile);
				FileUtil.CopyFileOrDirectory(m, targetFile);
			}
			
			FileUtil.DeleteFileOrDirectory(Path.Combine(eurPath, "module-qa"));

			var psp2PubCmdPath = Path.Combine(ptPath, Path.Combine("bin", "psp2pubcmd.exe"));

			// Generate the param.sfo file
			var eurSfx = Path.Combine(eurPath, "sce_sys");
			// -sc reads param.sfx and writes param.sfo, and -svf checks the result. The .sfx is
			// deleted afterwards so it is not listed below.
			var paramSfx = Path.Combine(eurSfx, "param.sfx");
			var paramSfo = Path.Combine(eurSfx, "param.sfo");

			Debug.Log(RunCommand(psp2PubCmdPath, new string[] {
				"-sc", paramSfx, paramSfo },
				new Progress("Creating SFO",
					"Creating param.sfo...",
					progress.Advance()).Show, "Error"));

			Debug.Log(RunCommand(psp2PubCmdPath, new string[] {
				"-svf", paramSfo
			}, new Progress("Verifying SFO",
					"Verifying param.sfo...",
					progress.Advance()).Show, "Error"));

			FileUtil.DeleteFileOrDirectory(paramSfx);

			// Listing happens after the cleanup above, so deleted items are never added. Each
			// directory is added to the project under its own name.
			var eurDirs = Directory.GetDirectories(eurPath);
			var eurFiles = Directory.GetFiles(eurPath);
			foreach (var eurElement in eurDirs)
			{
				var args = new string[] {
					"-gfa",
					eurElement,
					Path.GetFileName(eurElement),
					gp4pProject
				};

				RunCommand(psp2PubCmdPath, args,
					new Progress("Populating GP4P",
						"Adding contents to the project file...",
						progress.Advance()).Show, "Error");
			}

			foreach (var eurElement in eurFiles)
			{
				var ext = Path.GetExtension(eurElement);
				// .map files are skipped. A .self file is added as eboot.bin whatever its own
				// name.
				if (ext == ".map") continue;

				var fname = ext == ".self" ? "eboot.bin" : Path.GetFileName(eurElement);
				var args2 = new string[] {
					"-gfa",
					eurElement,
					fname,
					gp4pProject
				};
					
				RunCommand(psp2PubCmdPath, args2,
					new Progress("Populating GP4P",
						"Adding contents to the project file...",
						progress.Advance()).Show, "Error");
			}

			var packageDir = Path.Combine(installPath, "package");

			// Ensure that the package path directory is empty - otherwise psp2pubcmd chokes on
			// its file listing.
			FileUtil.DeleteFileOrDirectory(packageDir);
			Directory.CreateDirectory(packageDir);

			// Produces installPath/package/<fixed name>.pkg; ChangeExtension supplies the dot.
			var pkgpath = Path.ChangeExtension(Path.Combine(packageDir, packageName), "pkg");
			var args3 = new string[] {
				"-c",
				gp4pProject,
				string.Format("\"{0}\"", pkgpath)
			};

			Debug.Log(RunCommand(psp2PubCmdPath, args3,
					new Progress("Creating Package",
						"Generating package (.pkg) file...",
						progress.Advance()).Show, "Error"));

			return;
		}

		// Master builds get .psmp and every other remaining build gets .psdp; Path.ChangeExtension
		// adds the leading dot.
		var extension = isMaster ? ("psmp") : ("psdp");
		if (!Path.HasExtension(installPath) || Path.GetExtension(installPath) != extension)
		{
			installPath = Path.ChangeExtension(installPath, extension);
		}
		
		Device device = null;
		string pubkey = null;
		string packageOut = null;
		// Master output needs no device, keys or encryption. The unencrypted Application is
		// renamed to Application-unsigned, the utility packages the staging area, and PostProcess
		// ends.
		if (isMaster)
		{
			// Create a master package on request
			FileUtil.MoveFileOrDirectory(applicationData, Path.Combine(Path.GetDirectoryName(applicationData), "Application-unsigned"));
			packageOut = CreateMasterPackage(installPath, stagingArea);
			return;
		}
		
		// Live development mode looks for no device, so the key getters get a null device. If a
		// key file is missing, UpdateKeys then looks for the device to make the keys for.
		if (isLiveDevMode)
		{
			pubkey = GetPubkey(null, projectName);
			var hostkdbg = GetHostkdbg(null, projectName);
			// The edata list drives encryption into staging/edata. That output is packaged, and
			// its encrypted Application then takes the original Application path.
			var edataOut = EncryptDirectory(stagingArea, pubkey, hostkdbg, edataList);
			packageOut = CreatePackage(installPath, edataOut, stagingArea);
			ReplaceApplicationFolder( stagingArea, applicationData, edataOut );
		}
		else // NOT LIVEDEVMODE
		{
			// Outside live development a device is required up front: ListDevices prompts until
			// one answers or throws. UpdateKeys then runs once for it, so the getters below only
			// call it again if a file is still missing.
			device = ListDevices(progress);
			UpdateKeys(device, projectName);
			pubkey = GetPubkey(device, projectName);
			var hostkdbg = GetHostkdbg(device, projectName);
			var edataOut = EncryptDirectory(stagingArea, pubkey, hostkdbg, edataList);
			packageOut = CreatePackage(installPath, edataOut, stagingArea);
			ReplaceApplicationFolder(stagingArea, applicationData, edataOut);
		}
		
		if (isLiveDevMode)
		{
			// The encrypted Application replaces any earlier one in build/PSM/DevAssistant under
			// the developer base folder.
			var devAssistantPath = Path.Combine(Unsupported.GetBaseUnityDeveloperFolder(), "build/PSM/DevAssistant");
			
			var dest = Path.Combine(devAssistantPath, "Application");
			FileUtil.DeleteFileOrDirectory(dest);
			FileUtil.MoveFileOrDirectory(applicationData, dest);
		}
		else if (buildAndRun)
		{
			// The encrypted folder stays in the staging area as Application-signed. What gets
			// installed is the package from CreatePackage.
			FileUtil.MoveFileOrDirectory(applicationData, Path.Combine(Path.GetDirectoryName(applicationData), "Application-signed"));

			bool registered;
			// The loop runs until the device reports the project key. On each miss, the target
			// key, which is created through UpdateKeys when missing, is pushed with -set_appexekey
			// and the check repeats. It ends only on a true result or a thrown exception.
			do
			{
				registered = CheckAppexekey(device, pubkey, projectName);
				
				if (registered)
					break;

				var targetAppsKey = GetTargetkdbg(device, projectName);
				SetAppexekey(device, targetAppsKey);

				// loop back around and recheck
			} while (!registered);

			// The device name comes from the package file name with every character other than
			// letters, digits, underscore and hyphen removed, then cut to 31 characters. For
			// example, "My Game!.psdp" gives "MyGame".
			var filenameNoExt = Path.GetFileNameWithoutExtension(packageOut);
			var removeInvalid = new Regex(string.Format("[^{0}]*",
							Regex.Escape("a-zA-Z0-9_-")));
					
			filenameNoExt = removeInvalid.Replace(filenameNoExt, string.Empty);

			if (filenameNoExt.Length > 31)
				filenameNoExt = filenameNoExt.Substring(0, 31);
			
			// Each failed install kills the device-side process and waits for the device before
			// trying again. This repeats until an install succeeds or reset throws after the user
			// cancels its dialog.
			while (!install(device, packageOut, filenameNoExt))
				reset(device);
  			
  			// Launches by the same sanitized name the package was installed under.
  			launch(device, filenameNoExt, isDevelopment);
  			
   		}
		else
   		{	
			// Without auto-run, the result is the .psdp copied to installPath; only the staging
			// path is logged.
			UnityEngine.Debug.Log("psdpOut = " + packageOut);
  		}

   
	}
	
	/// <summary>
	/// Prefers the project app.xml and falls back to the player package's Resources copy. The path
	/// returned by SaveAs becomes the staged manifest.
	/// </summary>
	string CopyAppXml(string target, string playerPackage, string appXml)
	{
		if (!File.Exists(appXml))
			appXml = Path.Combine(playerPackage, Path.Combine("Resources", "app.xml"));
			
		var xml = new AppXml(appXml);
		return xml.SaveAs(target);
	}
	
	/// <summary>
	/// The returned name selects the host and target key files and is sent to -check_appexekey.
	/// </summary>
	string GetProjectName(string path)
	{
		var xml = new AppXml(path);

		// Make sure to save out our xml to make sure the schema is up to date
		xml.Save();

	 	return xml.GetProjectName();
	}

	/// <summary>
	/// Only non-Development builds replace an empty or _PSM_DEFAULT_ name. The replacement is the
	/// product name reduced to ASCII letters and digits and cut to 31 characters, so "My Game 2"
	/// becomes "MyGame2". The file is saved in every case.
	/// </summary>
	string PatchProjectName(string path)
	{
		// Use the project name if its valid else change it to use the project name
		var xml = new AppXml(path);

		var isDebug = (PSMBuildSubtarget.Development == EditorUserBuildSettings.psmBuildSubtarget);
		if (!isDebug)
		{
			// Check our name first and change it if invalid...
			var trimmedProjectName = xml.GetProjectName();
			if (trimmedProjectName.Length == 0 || trimmedProjectName.Equals("_PSM_DEFAULT_"))
			{
				var projectName = PlayerSettings.productName;

				// Filter out any invalid characters
				var removeInvalid = new Regex(string.Format("[^{0}]*",
								Regex.Escape("a-zA-Z0-9")));

				projectName = removeInvalid.Replace(projectName, string.Empty);

				if (projectName.Length > 31)
					projectName = projectName.Substring(0, 31);
				
				xml.SetProjectName(projectName);
			}
		}

		// Save out our xml to make sure the schema is up to date
		xml.Save();

		return xml.GetProjectName();
	}

	/// <summary>
	/// Sets the value attribute of unity_original_runtime_version and app_ver children inside each
	/// unity element under the application element. It then stamps version, runtime_version and
	/// sdk_version on the root before saving.
	/// </summary>
	void PatchVersion(string path, string unityVersion, string appVer, string applicationVersion, string runtimeVersion,
		string sdkVersion)
	{
		var xml = new AppXml(path);
		foreach (var node in xml.ApplicationElement.ChildNodes)
		{
			var element = node as XmlElement;
			if (element != null && element.Name == "unity")
			{
				foreach (var unityNode in element.ChildNodes)
				{
					var unityUserElement = (XmlElement)unityNode;
					if (unityUserElement.Name == "unity_original_runtime_version")
					{
						unityUserElement.SetAttribute("value", unityVersion);

					}
					if (unityUserElement.Name == "app_ver")
					{
						unityUserElement.SetAttribute("value", appVer);
					}
				}
			}
		}

		xml.DocumentElement.SetAttribute("version", applicationVersion);
		xml.DocumentElement.SetAttribute("runtime_version", runtimeVersion);
		xml.DocumentElement.SetAttribute("sdk_version", sdkVersion);

		// Save out our xml to make sure the schema is up to date
		xml.Save();
	}

	/// <summary>
	/// Appends four image entries, each a name paired with a png file name, under images, then
	/// saves.
	/// </summary>
	void AddImageTags(string path)
	{
		var xml = new AppXml(path);
		
		xml.AppendElement(xml.ApplicationElement, "images", "icon_128x128", "icon_128x128.png");
		xml.AppendElement(xml.ApplicationElement, "images", "icon_256x256", "icon_256x256.png");
		xml.AppendElement(xml.ApplicationElement, "images", "icon_512x512", "icon_512x512.png");
		xml.AppendElement(xml.ApplicationElement, "images", "splash_854x480", "splash_854x480.png");

		xml.Save();
	}

	/// <summary>
	/// Runs -compile_metadata to produce app.info inside the Application folder. Paths are made
	/// absolute and quoted because the arguments are joined with spaces. The project name is read
	/// from the same file first and returned.
	/// </summary>
	string CompileMetadata(string appXml, string appInfo)
	{
		progress.Step("PSM build", "Generating application metadata");
		var projectName = GetProjectName(appXml);
		UnityEngine.Debug.Log("projectname = " + projectName);

		appXml = string.Format("\"{0}\"", Path.GetFullPath(appXml));
		appInfo = string.Format("\"{0}\"", Path.GetFullPath(appInfo));

		var compileArgs = new string[] { "-compile_metadata", appInfo, appXml };
		var compiled = PsmDeviceTool.Run(compileArgs, new Progress("Compile app.xml",
				"Compiling application metadata (app.xml)...",
				progress.Advance()).Show, "Unable to compile app.xml", null);

		UnityEngine.Debug.Log("compiled : " + compiled);
		return projectName;
	}

	/// <summary>
	/// Performs the same compile with -ignore_image and no progress callback, so it neither moves a
	/// build's progress bar nor can be cancelled; as a static method it needs no instance.
	/// </summary>
	public static void CompileMetadataIgnoreImage(string appXml, string appInfo)
	{
		appXml = string.Format("\"{0}\"", Path.GetFullPath(appXml));
		appInfo = string.Format("\"{0}\"", Path.GetFullPath(appInfo));

		var compileArgs = new string[] { "-compile_metadata", appInfo, appXml, "-ignore_image" };
		var compiled = PsmDeviceTool.Run(compileArgs, null, "Unable to compile app.xml", null);
		UnityEngine.Debug.Log("compiled : " + compiled);
	}

	/// <summary>
	/// The publisher key is shared, not per project. When it is missing, UpdateKeys is asked to
	/// create it, finding a device itself if none is given. The path is returned without checking
	/// again that the file now exists.
	/// </summary>
	string GetPubkey(Device device, string projectName)
	{
		var publisherKeyFilename = "kdev.p12"; // Should be the same as the developer key we sign for at end...
		var publisherKey = Path.Combine(Path.Combine(appData, publisherKeyPath), publisherKeyFilename);
		UnityEngine.Debug.Log("publisherKey = " + publisherKey);
		
		if (!File.Exists(publisherKey))
			UpdateKeys(device, projectName);

		return publisherKey;
	}

	/// <summary>
	/// The host key is per project, named after the project. It follows the same create-on-missing
	/// rule as GetPubkey.
	/// </summary>
	string GetHostkdbg(Device device, string projectName) 
	{
		var hostAppKeyFilename = string.Format("{0}.khapp", projectName); // KEY NAME IS AS THE GAME NAME
		var hostAppsKey = Path.Combine(Path.Combine(appData, hostAppsKeyPath), hostAppKeyFilename);
		UnityEngine.Debug.Log("hostAppKey = " + hostAppsKey);
		
		if (!File.Exists(hostAppsKey))
			UpdateKeys(device, projectName);
		
		return hostAppsKey;
	}

	/// <summary>
	/// Builds the encryptor's list with one "relative path, type" line, ending in CRLF, for every
	/// file in any subdirectory of root, searched recursively. Files directly in root are never
	/// listed. .dll and .shaders files and the two named built-in resource files become
	/// SignedAndEncrypted; all others become Plain.
	/// </summary>
	string CreateEdataList(string stagingArea)
	{
		var oldDir = Directory.GetCurrentDirectory();
		// Switching the current directory makes GetFiles return root-relative paths. It is
		// restored before anything is written.
		Directory.SetCurrentDirectory(stagingArea);
		var subdirs = Directory.GetDirectories(".");
		var relativePaths = new List<string>();
		foreach (var dir in subdirs)
		{
			relativePaths.AddRange(Directory.GetFiles(Path.GetFileName(dir), "*", SearchOption.AllDirectories));
		}

		Directory.SetCurrentDirectory(oldDir);

		// Create the final content that needs to go in the file
		var contents = new StringBuilder();
		foreach (var f in relativePaths)
		{
			contents.Append(f);
			contents.Append(", ");

			var fname = Path.GetFileName(f);
			var extension = Path.GetExtension(f);

			if (extension == ".dll" || extension == ".shaders" ||
				fname == "unity default resources" || fname == "unity_builtin_extra")
				contents.Append("SignedAndEncrypted");
			else
				contents.Append("Plain");

			contents.Append("\r\n");
		}

		// Written into the root it describes, overwriting an earlier list. Because it sits at the
		// root, it is never listed in itself.
		var newEdataList = Path.Combine(stagingArea, "edata_list.txt");
		File.WriteAllText(newEdataList, contents.ToString());

		return newEdataList;
	}

	/// <summary>
	/// The returned Application path is what later steps encrypt, rename or move.
	/// </summary>
	string CreateApplicationFolder( string stagingArea, string stagingAreaData )
	{
		var applicationFolder = Path.Combine(stagingArea, "Application");
		var dstData = Path.Combine(applicationFolder, "Data");

		Directory.CreateDirectory(applicationFolder);
		FileUtil.MoveFileOrDirectory(stagingAreaData, dstData);

		return applicationFolder;
	}

	/// <summary>
	/// Encrypts the staging area, as directed by the edata list, into staging/edata using the
	/// publisher and host keys. The key paths are already absolute because they are built from
	/// appData.
	/// </summary>
	string EncryptDirectory(string stagingArea, string publisherKey, string hostAppsKey, string edataListTxt)
	{
		var edataOut = Path.GetFullPath(Path.Combine(stagingArea, "edata"));
		var edataOutArg = string.Format("\"{0}\"", edataOut);
		var stagingAreaArg = string.Format("\"{0}\"", Path.GetFullPath(stagingArea));
		var publisherKeyArg = string.Format("\"{0}\"", publisherKey);
		var hostAppsKeyArg = string.Format("\"{0}\"", hostAppsKey);
		var edataListTxtArg = string.Format("\"{0}\"", Path.GetFullPath(edataListTxt));

		var encryptArgs = new string[] { "-encrypt_directory", edataOutArg, stagingAreaArg, publisherKeyArg,
			hostAppsKeyArg, edataListTxtArg };

		var encrypted = PsmDeviceTool.Run(encryptArgs, new Progress("Encrypting application data",
				"Encrypting application data...",
				progress.Advance()).Show, "Error", null);
		
		UnityEngine.Debug.Log(encrypted);
		
		return edataOut;
	}
		
	/// <summary>
	/// An empty installPath returns at once with nothing built. Otherwise stale copies at both
	/// places are deleted, the package is created in the staging area under the install file name,
	/// and it is copied to installPath. The staging copy's full path is returned for device
	/// install.
	/// </summary>
	string CreatePackage(string installPath, string edataOut, string stagingArea)
	{
		if (installPath.Length == 0)
			return installPath;
		
		var output = Path.Combine(stagingArea, Path.GetFileName(installPath));
		
		if (File.Exists(installPath))
			File.Delete(installPath);

		if (File.Exists(output))
			File.Delete(output);
			
		var outputArg = string.Format("\"{0}\"", Path.GetFullPath(output));
		var edataOutArg = string.Format("\"{0}\"", Path.GetFullPath(edataOut));
		
		var createArgs = new string[] { "-create_package", outputArg, edataOutArg };
		
		var created = PsmDeviceTool.Run(createArgs, new Progress("Create package",
				"Creating development package (" + Path.GetFileName(output) + ")...",
				progress.Advance()).Show, "Error", null);
		
		UnityEngine.Debug.Log(created);
		
		FileUtil.CopyFileOrDirectory(output, installPath);
		return Path.GetFullPath(output);
	}

	/// <summary>
	/// Each of the next four methods passes one option and the quoted full app.xml path to the
	/// publishing utility, then logs the output. A failure throws with the given message.
	/// </summary>
	void UpdateAppXml(string appXml)
	{
		var appXmlArg = string.Format("\"{0}\"", Path.GetFullPath(appXml));
		
		var updateArgs = new string[] {
				"--update_app_xml", appXmlArg,
				"--unity_runtime_version", unityRuntimeVersion};

		string updated = PublishingUtility(updateArgs, new Progress("Update manifest",
				"Updating schema manifest (" + System.IO.Path.GetFileName(appXml) + ")...",
				progress.Advance()).Show, "Failed to update schema app.xml");

		UnityEngine.Debug.Log(updated);
	}

	/// <summary>
	/// Used for Staging builds outside the QA path.
	/// </summary>
	void ValidateSchema( string appXml )
	{
		var appXmlArg = string.Format("\"{0}\"", Path.GetFullPath(appXml));
		
		var updateArgs = new string[] {
			"--validation_check", appXmlArg	};

		string validated = PublishingUtility(updateArgs, new Progress("Validate manifest",
				"Checking schema manifest (" + System.IO.Path.GetFileName(appXml) + ") validity...",
				progress.Advance()).Show, "Validity check failed");

		UnityEngine.Debug.Log( validated );
	}

	/// <summary>
	/// Used only for Master builds.
	/// </summary>
	void CheckMasterSchema( string appXml )
	{
		var appXmlArg = string.Format("\"{0}\"", Path.GetFullPath(appXml));

		var updateArgs = new string[] {
			"--master_schema_check_unity", appXmlArg	};

		string validated = PublishingUtility(updateArgs, new Progress("Check manifest",
				"Checking master schema manifest (" + System.IO.Path.GetFileName(appXml) + ")...",
				progress.Advance()).Show, "Master schema check failed");

		UnityEngine.Debug.Log(validated);
	}

	void GenerateAppXml(string appXml)
	{
		var appXmlFullPath = Path.GetFullPath(appXml);
		var appXmlArg = string.Format("\"{0}\"", appXmlFullPath);
		// Plugins/PSM is created first so the utility can write the new file there.
		Directory.CreateDirectory(Path.GetDirectoryName(appXml));
		
		var generateArgs = new string[] {
			"--generate_app_xml", appXmlArg,
			"--unity_runtime_version", unityRuntimeVersion};

		string result = PublishingUtility(generateArgs, new Progress("Generate manifest",
				"Creating schema manifest (" + System.IO.Path.GetFileName(appXml) + ")...",
				progress.Advance()).Show, "Unable to create application manifest (app.xml)");

		UnityEngine.Debug.Log(result);
	}

	/// <summary>
	/// An empty installPath builds nothing. The utility receives only the output name without
	/// extension, and the result is then copied from staging/&lt;install file name&gt; to
	/// installPath.
	/// </summary>
	string CreateMasterPackage(string installPath, string stagingArea)
	{
		if (installPath.Length == 0)
			return installPath;

		var output = Path.Combine(stagingArea, Path.GetFileName(installPath));

		if (File.Exists(installPath))
			File.Delete(installPath);

		if (File.Exists(output))
			File.Delete(output);

		var outputArg = string.Format("\"{0}\"", Path.GetFileNameWithoutExtension(output));
		var stagingAreaArg = string.Format("\"{0}\"", Path.GetFullPath(stagingArea));

		var createArgs = new string[] {
			"--unity_master_package", stagingAreaArg,
			"--output_filename", outputArg };

		string created = PublishingUtility(createArgs, new Progress("Create package",
				"Creating master package (" + System.IO.Path.GetFileName(output) + ")...",
				progress.Advance()).Show, "Master package creation failed");

		UnityEngine.Debug.Log(created);

		FileUtil.CopyFileOrDirectory(output, installPath);

		return Path.GetFullPath(output);
	}
	
	/// <summary>
	/// Moves Application into installPath/Application-unsigned, replacing an older one. Each
	/// top-level staging file, such as app.xml, icons and edata_list.txt, is then moved into
	/// installPath; directories stay behind.
	/// </summary>
	void OutputUnsignedApplicationFolder( string stagingArea, string stagingAreaApplication, string installPath )
	{
		var applicationDir = Path.Combine(installPath, "Application-unsigned");
		FileUtil.DeleteFileOrDirectory(applicationDir);
		FileUtil.MoveFileOrDirectory(stagingAreaApplication, applicationDir);
		
		var top = Directory.GetFiles(stagingArea, "*");
		foreach (var f in top)
		{
			var filename = Path.GetFileName(f);
			var src = Path.Combine(stagingArea, filename);
			var dst = Path.Combine(installPath, filename);
			if (File.Exists(dst))
				FileUtil.DeleteFileOrDirectory(dst);
			
			FileUtil.MoveFileOrDirectory(src, dst);
		}
	}
	
	/// <summary>
	/// Keeps the unencrypted Application as staging/Application-unsigned, moves the encrypted
	/// edata/Application to the original Application path, and deletes the rest of edata. Callers
	/// thus find encrypted content at the path they already hold.
	/// </summary>
	void ReplaceApplicationFolder( string stagingArea, string stagingAreaApplication, string edataOut )
	{
		var applicationDir = Path.Combine(stagingArea, "Application-unsigned");
		FileUtil.DeleteFileOrDirectory(applicationDir);
		FileUtil.MoveFileOrDirectory(stagingAreaApplication, applicationDir);

		FileUtil.MoveFileOrDirectory(Path.Combine(edataOut, "Application"), stagingAreaApplication);
		FileUtil.DeleteFileOrDirectory(edataOut);
	}

	/// <summary>
	/// Static so RegenerateKeys can use it with its own progress helper. A UnityException carrying
	/// title and message data supplies the dialog text; one without data is rethrown. An empty
	/// result asks Retry or Cancel, and Cancel leaves the loop for the error below.
	/// </summary>
	static Device ListDevices(ProgressHelper progress)
	{
		List<string> devices = null;
		
		string dialogTitle = null;
		string dialogMsg = null;
		string title;
		string msg;

		do
		{
			dialogTitle = null;
			dialogMsg = null;
			
			
			try
			{
			devices = PsmDeviceTool.Devices(new Progress("Getting list of attached devices",
					"Trying to locate a suitable PSM device...",
					progress.Advance()).Show
					,true);
			}
			catch (UnityException e)
			{
				if (e.Data.Count == 0)
					throw e;
				
				dialogTitle = e.Data["title"].ToString();
				dialogMsg = e.Data["message"].ToString();
			}

			if (devices != null && devices.Count > 0)
				break;

			title = dialogTitle != null ? dialogTitle : "No PSM device found!";			
			msg = dialogMsg != null ? dialogMsg : "Please check your device and USB cables, and make sure the 'Development Assistant for Unity' is running on the PS Vita.\n\n" +
				      "If you are sure that device is attached then it might be USB driver problem. Please re-install the PSM USB driver.\n" +
				      "The USB driver is part of the 'PSM Tool Set for Unity'.\n\n" +
				      "For details please check the 'PSM Tool Set for Unity' documentation.";

		} while (EditorUtility.DisplayDialog(
			title,
			msg, "Retry", "Cancel"));

		// Reached only after Cancel. On Windows the message adds a USB driver hint; elsewhere that
		// part is empty.
		if (devices == null || devices.Count < 1)
		{
			msg = string.Format("No PSM devices found.{0}\n", (Application.platform != RuntimePlatform.WindowsEditor) ? "" :
					                " If you are sure that device is attached then it might be a USB driver problem, " +
		                "for details please check the 'PSM Tool Set for Unity' documentation.");
			ShowErrDlgAndThrow("Couldn't find a PSM device", msg);
		}

		// Always select the first device for now
		var device = new Device(devices[0]);
		UnityEngine.Debug.Log("Found " + device.Describe());
		
		return device;
	}

	string GetDeviceSeed(Device device, string projectName)
	{
		// The seed file is per device serial and follows the same create-on-missing rule as the
		// other key getters.
		var seedFilename = string.Format("{0}.seed", device.Serial);
		var deviceSeed = System.IO.Path.Combine(System.IO.Path.Combine(appData, deviceSeedPath), seedFilename);
		UnityEngine.Debug.Log("deviceSeed = " + deviceSeed);
		
		if (!File.Exists(deviceSeed))
			UpdateKeys(device, projectName);
		
		return deviceSeed;
	}

	string GetTargetkdbg(Device device, string projectName)
	{
		// The target key is per project and device: <projectName>/<serial>.ktapp under
		// TargetAppsKey.
		var targetAppKeyFilename = System.IO.Path.Combine(projectName, string.Format("{0}.ktapp", device.Serial));
		var targetAppsKey = System.IO.Path.Combine(Path.Combine(appData, targetAppsKeyPath), targetAppKeyFilename);
		UnityEngine.Debug.Log("targetAppsKey = " + targetAppsKey);
		
		if (!File.Exists(targetAppsKey))
			UpdateKeys(device, projectName);
		
		return targetAppsKey;	
	}
	
	/// <summary>
	/// Pushes the target key by device Id. A failure throws out of the registration loop in
	/// PostProcess.
	/// </summary>
	void SetAppexekey(Device device, string targetAppsKey)
	{
		var targetAppsKeyArg = string.Format("\"{0}\"", targetAppsKey);

		var updateArgs = new string[]
		{ "-set_appexekey", device.Id, targetAppsKeyArg};

		var setAppexeKey = PsmDeviceTool.Run(updateArgs, new Progress("Updating target application key",
				"Updating target application (" + System.IO.Path.GetFileName(targetAppsKey) + ")...",
				progress.Advance()).Show, "Error", null);

		UnityEngine.Debug.Log(setAppexeKey);
	}
	
	/// <summary>
	/// Sends server and proxy settings with the publisher key. A failing exit is not an error here:
	/// its standard output is parsed like a normal result.
	/// </summary>
	bool CheckAppexekey(Device device, string publisherKey, string projectName)
	{
		var publisherKeyArg = string.Format("\"{0}\"", publisherKey);
		var updateArgs = new string[]
		{ "-check_appexekey", device.Id, projectName, serverName, proxyServer, proxyPort, publisherKeyArg };
		string checkAppexekey;		
		try
		{
			checkAppexekey = PsmDeviceTool.Run(updateArgs, new Progress("Checking target application key",
					"Checking target application key for '" + projectName + "'...",
				progress.Advance()).Show, "Error", argMask);
		}
		catch (CommandInvokationFailure e)
		{
			checkAppexekey = e.StdOutString();
		}
		
		UnityEngine.Debug.Log(checkAppexekey);
		
		var psmReturnCode = checkAppexekey.Split(new char[] {'\r', '\n'});

		// The first output line is the tool's return code; only "0" counts as registered. Empty
		// output splits to one empty string, which reads as not registered.
		return psmReturnCode[0].Trim().Equals("0");
	}

	/// <summary>
	/// Kills the device-side process and waits 3 seconds for the device to drop, then polls once a
	/// second. A query error counts as a miss. The first four misses pass silently, and each miss
	/// from the fifth on asks Retry or Cancel; Cancel shows an error and throws.
	/// </summary>
	void reset(Device device)
	{
		var updateArgs = new string[] { "-kill", device.Id };

		string reset;		
		try
		{
			reset = PsmDeviceTool.Run(updateArgs, new Progress("Restarting DevAssistant",
					"Resetting device (" + device.Serial + ")...",
				progress.Advance()).Show, "Error", null);
		}
		catch (CommandInvokationFailure e)
		{
			reset = e.StdOutString();
		}

		UnityEngine.Debug.Log(reset);

		// Wait for the device to go away			
		System.Threading.Thread.Sleep(3000);

		// Wait for the device to show upagain
		var attempts = 5;
		while (true)
		{
			List<string> devices = null;		
			try
			{
				devices = PsmDeviceTool.Devices(new Progress("Waiting for device",
						"Waiting for PSM device to return...",
					progress.Advance()).Show, false);
			}
			catch (UnityException)
			{
			}

			System.Threading.Thread.Sleep(1000);

			// The device counts as back only when an entry equal to its Id reappears.
			if (devices != null &&
				devices.Find(delegate(string x) { return x.Equals(device.Id); }) != null)
				break;
			
			if (--attempts <= 0 &&
				!EditorUtility.DisplayDialog("PSM device did not return!",
				"Please check your device and USB cables, and make sure the 'Development Assistant for Unity' is running on the PS Vita.\n\n" +
				"If you are sure that device is attached then it might be USB driver problem. Please re-install the PSM USB driver.\n" +
				"The USB driver is part of the 'PSM Tool Set for Unity'.\n\n" +
				"For details please check the 'PSM Tool Set for Unity' documentation.",
				"Retry", "Cancel"))
			{
				ShowErrDlgAndThrow("Couldn't find PSM device",
					"The PSM device did not return after being reset.");
			}
		}
	}

	/// <summary>
	/// A failing uninstall only logs the tool's output and is not reported to the caller.
	/// </summary>
	void uninstall(Device device, string projectName)
	{
		var uninstallArgs = new string[]
		{ "-uninstall", device.Id, projectName };		
		string uninstall;

		try
		{
			uninstall = PsmDeviceTool.Run(uninstallArgs, new Progress("Uninstall application", "Uninstalling old application (" + projectName + ")...", progress.Advance()).Show, "Error", null);

		}
		catch (CommandInvokationFailure e)
		{
			uninstall = e.StdOutString();
		}

		UnityEngine.Debug.Log(uninstall);
	}
	
	/// <summary>
	/// Returns false instead of throwing when the install command fails, so PostProcess can reset
	/// and retry. Other exceptions still propagate.
	/// </summary>
	bool install(Device device, string installPath, string projectName)
	{
		var packageArg = string.Format("\"{0}\"", Path.GetFullPath(installPath));
		var installArgs = new string[]
		{ "-install", device.Id, packageArg, projectName };
		
		try
		{
			var install = PsmDeviceTool.Run(installArgs, new Progress ("Install application",
					"Installing new application (" + projectName + ")...",
					progress.Advance()).Show, "Error", null);

			UnityEngine.Debug.Log(install);
		}
		catch (CommandInvokationFailure)
		{
			return false;
		}

		return true;
	}

	void launch(Device device, string projectName, bool developmentBuild)
	{
		var launchArgs = new string[] {"-launch_unity", device.Id, projectName };

		string launch;		
		try
		{
			launch = PsmDeviceTool.Run(launchArgs, new Progress("Launch application",
					"Launching application (" + projectName + ")...",
					progress.Advance()).Show, "Error", null);
		}
		catch (CommandInvokationFailure e)
		{
			// A failure whose exit code equals the name's length is accepted and logged; any other
			// is rethrown. For the name "MyGame", exit code 6 passes.
			if (e.ExitCode != projectName.Length)
				throw e;

			launch = e.StdOutString();
		}

		UnityEngine.Debug.Log(launch);
	}

	/// <summary>
	/// Works outside a build. It starts the device server if needed and makes sure
	/// Assets/Plugins/PSM/app.xml exists, returning quietly if generation leaves no file. It then
	/// opens the publishing utility on that file with --load.
	/// </summary>
	public static void OpenPublishingUtility()
	{
		if (!PsmDeviceTool.IsServerRunning())
			PsmDeviceTool.StartServer(null);

		var appxml = "Assets/Plugins/PSM/app.xml";

		var appXmlArg = string.Format("\"{0}\"", Path.GetFullPath(appxml));

		if (!Directory.Exists(Path.GetDirectoryName(appxml)))
			Directory.CreateDirectory(Path.GetDirectoryName(appxml));
		if(!System.IO.File.Exists(appxml))
		{
			var generateArgs = new string[] {
			"--generate_app_xml", appXmlArg,
			"--unity_runtime_version", unityRuntimeVersion};

			// No progress callback, so this step shows no bar and cannot be cancelled.
			var result = PublishingUtility(generateArgs, null, "Unable to create application manifest (app.xml)");
			
			UnityEngine.Debug.Log(result);

			if( !( System.IO.File.Exists(appxml) ) )
				return;
		}
		
		var arguments = new string[] {
			"--load", appXmlArg,
			"--unity_runtime_version", unityRuntimeVersion};
		
		var environ = PsmTools.GetInstanceOrThrowException();
		var startInfo = new System.Diagnostics.ProcessStartInfo();
		startInfo.FileName = environ.PublishingUtility;
		startInfo.Arguments = string.Join(" ", arguments);
		startInfo.WorkingDirectory = environ.SDKRootDir;
		startInfo.CreateNoWindow = true;

		var result2 = Command.Run(startInfo, null, "Unable to open Publishing Utility", null);
		UnityEngine.Debug.Log(result2);
	}

	/// <summary>
	/// Regenerates the publishing utility encryption keys
	/// </summary>
	public static void RegenerateKeys(string projectName)
	{
		if (!PsmDeviceTool.IsServerRunning())
			PsmDeviceTool.StartServer(null);
		
		Device device = null;
		try
		{
			// A private two-step helper keeps this off any build's progress bar. The finally
			// clears the bar even if ListDevices throws, so device is non-null after this block.
			var progress = new ProgressHelper();
			progress.Reset(2);
			device = ListDevices(progress);
		}
		finally
		{
			EditorUtility.ClearProgressBar();
		}
		
		var arguments = new string[] {
			"--regenerate_keys",
			device.Serial,
			projectName };
		
		var environ = PsmTools.GetInstanceOrThrowException();
		var startInfo = new System.Diagnostics.ProcessStartInfo();
		startInfo.FileName = environ.PublishingUtility;
		startInfo.Arguments = string.Join(" ", arguments);
		startInfo.WorkingDirectory = environ.SDKRootDir;
		startInfo.CreateNoWindow = true;

		var result = Command.Run(startInfo, null, "Unable to regenerate keys", null);
		UnityEngine.Debug.Log(result);
	}

	/// <summary>
	/// Runs --update_keys for the device serial and project name. A null device is first resolved
	/// through ListDevices, which may prompt. Each key getter calls this when its file is missing,
	/// and non-live builds call it once up front.
	/// </summary>
	void UpdateKeys(Device device, string projectName)
	{
		if (device == null)
			device = ListDevices(progress);

		if (!PsmDeviceTool.IsServerRunning())
			PsmDeviceTool.StartServer(null);
		
		var arguments = new string[] {
			"--update_keys",
			device.Serial,
			projectName };

		// Uses the non-throwing lookup; the constructor has already required the tools.
		var environ = PsmTools.GetInstance();
		var startInfo = new System.Diagnostics.ProcessStartInfo();
		startInfo.FileName = environ.PublishingUtility;
		startInfo.Arguments = string.Join(" ", arguments);
		startInfo.WorkingDirectory = environ.SDKRootDir;
		startInfo.CreateNoWindow = true;

		string result;
		try
		{
			result = Command.Run(startInfo, new Progress("Updating keys on device #" + device.Serial,
					"Updating application and device keys for '" + projectName + "'",
					progress.Advance()).Show, "Unable to update keys",
				null);
		}
		catch (CommandInvokationFailure e)
		{
			// EXITCODE 1 MEANS THE KEYS ALREADY EXIST
			if (e.ExitCode != 1)
				throw e;

			UnityEngine.Debug.Log("Using existing keys");
			result = e.StdOutString();
		}

		UnityEngine.Debug.Log(result);
	}
	
	/// <summary>
	/// Runs the publishing utility from the SDK root with UTF-8 output and returns what Command.Run
	/// returns, which callers log. Arguments are joined with single spaces, so callers quote every
	/// path.
	/// </summary>
	static string PublishingUtility(string[] command, Command.WaitingForProcessToExit waitingForProcessToExit, string errorMsg)
	{
		var environ = PsmTools.GetInstanceOrThrowException();
		var startInfo = new System.Diagnostics.ProcessStartInfo();
		startInfo.FileName = environ.PublishingUtility;
		startInfo.Arguments = string.Join(" ", command);
		startInfo.WorkingDirectory = environ.SDKRootDir;
		startInfo.CreateNoWindow = true;

		startInfo.StandardOutputEncoding = System.Text.Encoding.UTF8;

		return Command.Run(startInfo, waitingForProcessToExit, errorMsg, null);
	}
	
	/// <summary>
	/// Same as PublishingUtility but for any executable, with no working directory set.
	/// </summary>
	static string RunCommand(string command, string[] args,
		                 Command.WaitingForProcessToExit waitingForProcessToExit,
		                 string errorMsg)
	{
		var startInfo = new System.Diagnostics.ProcessStartInfo();
		startInfo.FileName = command;
		startInfo.Arguments = string.Join(" ", args);
		startInfo.CreateNoWindow = true;

		startInfo.StandardOutputEncoding = System.Text.Encoding.UTF8;

		return Command.Run(startInfo, waitingForProcessToExit, errorMsg, null);
	}

	/// <summary>
	/// Shows a blocking Ok dialog with the same title and message, then throws, so neither overload
	/// returns normally.
	/// </summary>
	static void ShowErrDlgAndThrow(string title, string message)
	{
		ShowErrDlgAndThrow(title, message, new UnityException(title + "\n" + message));
	}
	static void ShowErrDlgAndThrow(string title, string message, Exception ex)
	{
		EditorUtility.DisplayDialog(title, message, "Ok");
		throw ex;
	}
}
}
