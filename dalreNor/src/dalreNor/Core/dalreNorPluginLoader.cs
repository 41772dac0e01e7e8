/*
 * Finds plugin DLLs in the Plugins folder under the application path and skips any whose path
 * contains a disabled name. It loads the rest, along with each one's language file. It then
 * creates plugin objects, starts them, and keeps them in _plugins so StopPlugins can stop them
 * later. LoadPlugins2 scans every DLL and creates each type that implements the plugin interfaces,
 * timing the pass and then raising onAfterInitPlugins. LoadPlugins loads only Agent.Plugins.*.dll
 * files and creates one class per assembly, with the class name built from the file name. Errors
 * are logged per file and per assembly, so one bad plugin does not stop the others.
 */
using System;
using System.Reflection;
using System.IO;
using System.Collections;


namespace dalreNor.Core
{
    public class dalreNorPluginLoader
    {
        /// <summary>
        /// Keyed by type full name in LoadPlugins2 and by the built class name in LoadPlugins.
        /// Adding a key that is already present throws ArgumentException, which the surrounding
        /// catch logs.
        /// </summary>
        public Hashtable _plugins = new Hashtable();

        public dalreNorPluginLoader()
        {
        }

        public void LoadPlugins2()
        {
            DateTime t1 = DateTime.Now;
            // The setting is split on single spaces, so "abc  def" yields an empty entry between
            // the two names; the loop skips empty entries.
            String[] disabled = Global.Config.settings_disabledplugins.Split(new char[] { ' ' });
            Hashtable assemblies = new Hashtable();

            Boolean DisabledFlag = false;

            try
            {
                String[] files = Directory.GetFiles(Global.Config.settings_apppath + "Plugins\\", "*.dll");

                // An empty Plugins folder still fires onAfterInitPlugins, as a missing one does
                // (it throws into the outer catch).
                if (files.Length == 0)
                {
                    Global.NotifyQueue.onAfterInitPlugins(null);
                    return;
                }

                //загрузка DLL'ей
                foreach (String s in files)
                {

                    DisabledFlag = false;

                    foreach (String d in disabled)
                    {
                        if (d == String.Empty)
                            continue;

                        // The check is a case-insensitive substring match on the whole file path.
                        // For example, "Chat" disables ...\Plugins\Agent.Plugins.chat.dll.
                        if (s.ToLower().IndexOf(d.ToLower()) != -1)
                        {
                            DisabledFlag = true;
                            break;
                        }
                    }

                    if (!DisabledFlag)
                    {
                        try
                        {
                            Assembly ass = Assembly.LoadFrom(s);
                            Global.Config.Log("[plugin] " + s + " load ok");
                            // Keyed by path, and paths from one GetFiles call are distinct, so
                            // this Add cannot collide.
                            assemblies.Add(s, ass);

                            // The language file sits beside the DLL. With the default setting,
                            // X.dll maps to X.english.lang.
                            Global.Config.LoadLangDataFile(s.Replace(".dll", "." + Global.Config.ReadConfigValue("interface_langfile", "english.lang")));
                        }
                        catch (Exception e)
                        {
                            Global.Config.ALog("[plugin] " + s + " load fail :" + e.Message);
                        }
                    }
                }
                //Создание классов плагинов
                foreach (Assembly plugin in assemblies.Values)
                {
                    // One try per assembly. An exception while creating or starting any type
                    // abandons that assembly's remaining types.
                    try
                    {
                        Type[] ExportedTypes = plugin.GetTypes();

                        foreach (Type lType in ExportedTypes)
                        {
                            Type[] Interfaces = lType.GetInterfaces();
                            foreach (Type lInterface in Interfaces)
                            {
                                Boolean Handled = false;

                                if (lInterface == typeof(dalreNorProtocolPlugin))
                                {
                                    dalreNorProtocolPlugin p = (dalreNorProtocolPlugin)plugin.CreateInstance(lType.FullName);

                                    _plugins.Add(lType.FullName, p);
                                    p.Start();
                                    Global.Config.SkinData.LoadIcons(p.GetProtocolID(), "");
                                    Handled = true;
                                }

                                // A type that implements dalreNorProtocolPlugin is created only
                                // through the branch above. This keeps such types from being
                                // created a second time through the generic interface branch.
                                if (!Handled && !typeof(dalreNorProtocolPlugin).IsAssignableFrom(lType))
                                    if (lInterface == typeof(dalreNorPlugin))
                                    {
                                        dalreNorPlugin p = (dalreNorPlugin)plugin.CreateInstance(lType.FullName);

                                        _plugins.Add(lType.FullName, p);
                                        p.Start();
                                    }
                            }
                        }                        
                    }
                    catch (Exception e)
                    {
                        Global.Config.Log("[plugin] init plugin " + plugin.FullName + " : " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Global.Config.Log("[plugin load Exception] " + e.Message);
            }

            {
                // Runs after both the success path and the outer catch. Only the empty-folder case
                // returns early, having already raised the event.
                DateTime t2 = DateTime.Now;
                Global.Config.ALog("begin: " + t1.ToString());
                Global.Config.ALog("end: " + t2.ToString());

                Global.NotifyQueue.onAfterInitPlugins(null);
            }
        }

        public void LoadPlugins()
        {
            String[] disabled = Global.Config.settings_disabledplugins.Split(new char[] { ' ' });
            Hashtable assemblies = new Hashtable();

            Boolean DisabledFlag = false;

            try
            {
                // Unlike LoadPlugins2, this method raises no onAfterInitPlugins, whether or not
                // plugins were found.
                String[] files = Directory.GetFiles(Global.Config.settings_apppath + "Plugins\\", "Agent.Plugins.*.dll");

                if (files.Length == 0)
                {
                    return;
                }
                
                //загрузка DLL'ей
                foreach (String s in files)
                {

                    DisabledFlag = false;

                    foreach (String d in disabled)
                    {
                        if (d == String.Empty)
                        continue;

                        if (s.ToLower().IndexOf(d.ToLower()) != -1)
                        {
                            DisabledFlag = true;
                            break;
                        }
                    }

                    if (!DisabledFlag)
                    {
                        try
                        {
                            Assembly ass = Assembly.LoadFrom(s);
                            Global.Config.Log("[plugin] " + s + " load ok");
                            assemblies.Add(s, ass);

                            Global.Config.LoadLangDataFile(s.Replace(".dll", "." + Global.Config.ReadConfigValue("interface_langfile", "english.lang")));
                        }
                        catch (Exception e)
                        {
                            Global.Config.ALog("[plugin] "+s + " load fail :" + e.Message);
                        }
                    }
                }
                //Создание классов плагинов
                foreach (Assembly plugin in assemblies.Values)
                {
                    // For example, module Agent.Plugins.Chat.dll gives the class name
                    // Agent.Plugins.Chat.ChatPlugin.
                    String PluginClass = plugin.ManifestModule.Name.Replace(".dll", "");
                    String[] p = PluginClass.Split(new char[] { '.' });
                    PluginClass = PluginClass + "." + p[p.Length - 1] + "Plugin";
                    try
                    {
                        // CreateInstance returns null if that class is absent, which is logged
                        // below. A class that is not an dalreNorPlugin makes the cast throw, and the
                        // catch logs it.
                        dalreNorPlugin o = (dalreNorPlugin)plugin.CreateInstance(PluginClass);

                        if (o != null)
                        {
                            Type[] Interfaces = o.GetType().GetInterfaces();
                            foreach(Type lInterface in Interfaces)
                            {
                                if (lInterface == typeof(dalreNorProtocolPlugin))
                                {
                                   // Protocol plugins have their icons loaded before Start, under
                                   // the prefix "ST_" plus the protocol ID.
                                   Global.Config.SkinData.LoadIcons(((dalreNorProtocolPlugin)o).GetProtocolID(), String.Format("ST_{0}", ((dalreNorProtocolPlugin)o).GetProtocolID()));
                                }
                            }
                            
                            // The Add comes before Start, so a duplicate class name throws here,
                            // and that plugin is logged and never started.
                            _plugins.Add(PluginClass, o);
                            o.Start();
                            Global.SplashText("Loaded: " + o.Name());
                        }
                        else
                        {
                            Global.Config.ALog("unknown plugin " + PluginClass);
                        }
                    }
                    catch (Exception e)
                    {
                        Global.Config.Log("[plugin] init plugin " + plugin.FullName + " : " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Global.Config.Log("[plugin load Exception] " + e.Message);
            }

        }

        public void StopPlugins()
        {
            // Stops plugins in the Hashtable's enumeration order, which is unspecified. Each
            // failing Stop is swallowed so the others still run. _plugins is not cleared, so the
            // same plugins stay listed afterwards.
            IDictionaryEnumerator _enum = _plugins.GetEnumerator();

            while (_enum.MoveNext())
            {
                try
                {
                    ((dalreNorPlugin)_enum.Value).Stop();
                }
                catch { }
            }
            GC.Collect();
        }
    }
}
