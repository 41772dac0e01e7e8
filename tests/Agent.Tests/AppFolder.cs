using System;
using System.IO;
using System.Reflection;
using dalreNor.Core;
using Xunit;

// The core keeps its state in statics (Global), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agent.Tests
{
    /// <summary>
    /// Points the program at its run folder build/ (where the tests are built, so Agent.exe's
    /// CodeBase gives it): Global.Config is created and loaded from there once, as InitCore
    /// does, and Agent.Plugins.* assemblies resolve from build/Plugins/, where the loader loads
    /// them; build/MobileAgent.config is restored after each test class. Use it as
    /// IClassFixture&lt;AppFolder&gt; or call AppFolder.Init() first.
    /// </summary>
    public class AppFolder : IDisposable
    {
        private static readonly object sync = new object();
        private static byte[] before;

        public AppFolder()
        {
            Init();
        }

        /// <summary>
        /// build/ as a plain path (Global.Config.settings_apppath is the same with a '\' at the end).
        /// </summary>
        public static string Dir
        {
            get { return Path.GetDirectoryName(new Uri(typeof(Global).Assembly.CodeBase).LocalPath); }
        }

        private static string ConfigFile
        {
            get { return Path.Combine(Dir, "MobileAgent.config"); }
        }

        /// <summary>
        /// Puts build/MobileAgent.config back as it was before the tests (the interface saves
        /// its settings there).
        /// </summary>
        public void Dispose()
        {
            if (before != null) File.WriteAllBytes(ConfigFile, before);
            else File.Delete(ConfigFile);
        }

        public static void Init()
        {
            lock (sync)
            {
                if (Global.Config != null) return;
                AppDomain.CurrentDomain.AssemblyResolve += ResolvePlugin;
                before = File.Exists(ConfigFile) ? File.ReadAllBytes(ConfigFile) : null;
                ConfigParser config = new ConfigParser();
                // No save from the finalizer.
                GC.SuppressFinalize(config);
                Global.Config = config;
                config.Load();
                // The image list takes its size before any plugin loads its icons, as in the
                // program, where the main window sets it first: a later change of size empties it.
                int size = config.settings_vgamode ? 32 : 16;
                Global.Images.ImageList.ImageSize = new System.Drawing.Size(size, size);
            }
        }

        private static Assembly ResolvePlugin(object sender, ResolveEventArgs args)
        {
            string file = Path.Combine(Path.Combine(Dir, "Plugins"), new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(file) ? Assembly.LoadFrom(file) : null;
        }
    }
}
