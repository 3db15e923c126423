/*
 * Adds or removes the SQL Server Compact Edition entry in the .NET Framework machine.config
 * provider list, based on a single -i or -u switch. Main starts the log, finds machine.config
 * through the registry with FindPath, and passes that path to Install or UnInstall. Those methods
 * load the XML, walk configuration/system.data/DbProviderFactories with GetNode, edit it and save
 * it in place. Exceptions raised inside Main's try block go only to a log file in the temp folder.
 * MachineConfigLog keeps static state, so Init must run before Log writes anything, and UnInit
 * closes the file.
 */
using System;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using System.Globalization;
using Microsoft.Win32;
using System.Text;
using System.Data;

namespace System.Data.SqlServerCe.Setup
{
    class MachineConfigLog
    {
        /// <summary>
        /// Null until Init runs; while it is null, Log discards every message.
        /// </summary>
        private static string fullPath;
        /// <summary>
        /// Log opens this writer on its first call and later calls share it; UnInit closes it and
        /// resets it to null.
        /// </summary>
        private static StreamWriter sw;

        public MachineConfigLog()
        {
        }

        public static void Init()
        {
            // Deletes any log left by an earlier run; the writer is opened later, by the first Log
            // call.
            fullPath = System.IO.Path.GetTempPath();
            fullPath += @"MachineConfigLog.txt";

            if (System.IO.File.Exists(fullPath))
                System.IO.File.Delete(fullPath);
        }

        public static void UnInit()
        {
            if (sw != null)
            {
                sw.Close();
                sw=null;
            }
        }

        public static void Log(string msg)
        {
            if (fullPath == null)
                return;

            if (sw == null)
            {
                // If the file cannot be opened, the message is dropped and the writer stays null,
                // so the next Log call tries to open it again.
                try
                {
                    sw = new StreamWriter(fullPath);
                }
                catch (Exception)
                {
                    sw=null;
                    return;
                }
            }
            sw.WriteLine(msg);
        }

    }

    class MachineConfig
    {
        const string CONFIGURATION_NODE = "configuration";
        const string SYSTEM_DATA_NODE = "system.data";
        const string PROVIDER_FACTORIES_NODE = "DbProviderFactories";
        const string SQLCE_PROVIDER = "SQL Server Compact Edition Data Provider";
        const string DOTNETLOCATION32 = @"SOFTWARE\Microsoft\.NETFramework";
        const string DOTNETLOCATION64 = @"SOFTWARE\Wow6432Node\Microsoft\.NETFramework";
        const string INSTALLROOT = @"InstallRoot";

        private enum Operation { Install, UnInstall };

        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                MachineConfigLog.Init();

                // Exactly one argument is accepted; zero or several skip to the usage message at
                // the error label.
                if (args.Length > 0 && args.Length <= 1)
                {
                    Operation operation;
                    // Switches are lowercased first, so -I or -INSTALL also match; help switches
                    // and unknown text jump to the usage message.
                    switch (args[0].ToLower())
                    {
                        case "?":
                        case "/?":
                        case "-?":
                        case "help":
                        case "-h":
                        case "-help":
                            goto error;
                        case "-i":
                        case "-install":
                            operation = Operation.Install;
                            break;
                        case "-u":
                        case "-uninstall":
                            operation = Operation.UnInstall;
                            break;
                        default:
                            goto error;
                    }


                    // FindPath throws when registry data is missing; that exception, like any from
                    // Install or UnInstall, is caught below and only logged.
                    string path = FindPath();


                    if (operation == Operation.Install)
                    {
                        Install(path);
                        MachineConfigLog.UnInit();
                        return;
                    }
                    else if (operation == Operation.UnInstall)
                    {
                        UnInstall(path);

                        MachineConfigLog.UnInit();
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // A failure is recorded only in the temp-folder log, and the program exits without
                // showing the usage dialog.
                MachineConfigLog.Log(e.ToString());
                MachineConfigLog.UnInit();
                return;
            }

        error:
            MachineConfigLog.UnInit();
            MessageBox.Show("usage: sqlce30.machine.config.exe -[i|u]");
        }


        public static string FindPath()
        {
            try
            {
                RegistryKey rkNETFramework = null;
                RegistryKey rkPolicy = null;
                
                StringBuilder sbPath = new StringBuilder();

                // The Wow6432Node key is tried first; the plain key is used only when that key
                // does not exist.
                rkNETFramework = Registry.LocalMachine.OpenSubKey(DOTNETLOCATION64);
                if (rkNETFramework == null)
                    rkNETFramework = Registry.LocalMachine.OpenSubKey(DOTNETLOCATION32);

                sbPath.Append((string)rkNETFramework.GetValue(INSTALLROOT));

                if (!(sbPath.ToString().EndsWith("\\")))
                    sbPath.Append("\\");

                rkPolicy = rkNETFramework.OpenSubKey(@"Policy\v2.0");
                
                // Every value under Policy\v2.0 whose name equals the text after the first hyphen
                // of its data appends a folder name. For example, name 123 with data 100-123 gives
                // IndexOf 3 and Substring(4) 123, so v2.0.123 is appended. Data without a hyphen
                // is compared whole, because IndexOf returns -1.
                foreach (string valuename in rkPolicy.GetValueNames())
                {
                    string value = rkPolicy.GetValue(valuename).ToString();
                    if (valuename.Equals(value.Substring(value.IndexOf("-") + 1)))
                        sbPath.Append("v2.0." + valuename);
                }


                if (!(sbPath.ToString().EndsWith("\\")))
                    sbPath.Append("\\");

                sbPath.Append(@"config\machine.config");

                rkPolicy.Close();
                rkNETFramework.Close();

                return sbPath.ToString();
            }
            catch (NullReferenceException)
            {
                throw new Exception("Unable to find machine.config path associated with .NET Framework installation.");
            }
        }

        public static void Install(string filename)
        {
            XmlDocument document = new XmlDocument();
            StreamReader reader = new StreamReader(filename);

            try
            {
                document.Load(reader);
            }
            finally
            {
                // Closing the reader here releases the file before Save writes to the same path.
                reader.Close();
            }

            // Each level is searched only among the direct children of the level above it; a
            // missing level stops the method before anything is changed.
            XmlNode configuration = GetNode(document.ChildNodes, CONFIGURATION_NODE);

            if (configuration == null)
                throw new Exception("Invalid machine.config file specified");

            XmlNode system_data = GetNode(configuration.ChildNodes, SYSTEM_DATA_NODE);

            if (system_data == null)
                throw new Exception("Invalid machine.config file specified");

            XmlNode provider_factories = GetNode(system_data.ChildNodes, PROVIDER_FACTORIES_NODE);

            if (provider_factories == null)
                throw new Exception("Invalid machine.config file specified");

            // An existing entry is recognised by its first attribute's value, so running Install
            // again replaces the entry instead of duplicating it. The loop breaks right after
            // RemoveChild because the list being enumerated has just changed, so only the first
            // match is removed.
            foreach (XmlNode node in provider_factories.ChildNodes)
            {
                if (node.Attributes.Item(0).Value.Equals(SQLCE_PROVIDER))
                {
                    provider_factories.RemoveChild(node);
                    break;
                }
            }

            // Name is appended first so that the first-attribute check above and in UnInstall
            // finds this entry on later runs.
            XmlNode factory = document.CreateNode(XmlNodeType.Element, "add", null);
            XmlAttribute attribute = null;

            attribute = document.CreateAttribute("name");
            attribute.Value = SQLCE_PROVIDER;
            factory.Attributes.Append(attribute);

            attribute = document.CreateAttribute("invariant");
            attribute.Value = "System.Data.SqlServerCe";
            factory.Attributes.Append(attribute);

            attribute = document.CreateAttribute("description");
            attribute.Value = ".NET Framework Data Provider for Microsoft SQL Server Compact Edition";
            factory.Attributes.Append(attribute);

            attribute = document.CreateAttribute("type");
            attribute.Value = "System.Data.SqlServerCe.SqlCeProviderFactory, System.Data.SqlServerCe, Version=9.0.242.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91";
            factory.Attributes.Append(attribute);

            provider_factories.AppendChild(factory);

            document.Save(filename);
        }

        public static void UnInstall(string filename)
        {
            XmlDocument document = new XmlDocument();
            StreamReader reader = new StreamReader(filename);

            try
            {
                document.Load(reader);
            }
            finally
            {
                reader.Close();
            }

            XmlNode configuration = GetNode(document.ChildNodes, CONFIGURATION_NODE);

            if (configuration == null)
                throw new Exception("Invalid machine.config file specified");

            XmlNode system_data = GetNode(configuration.ChildNodes, SYSTEM_DATA_NODE);

            if (system_data == null)
                throw new Exception("Invalid machine.config file specified");

            XmlNode provider_factories = GetNode(system_data.ChildNodes, PROVIDER_FACTORIES_NODE);
            // Set when an entry is removed, so the file is rewritten only when its content
            // changed.
            bool modified=false;

            foreach (XmlNode node in provider_factories.ChildNodes)
            { 
                if (node.Attributes.Item(0).Value.Equals(SQLCE_PROVIDER))
                {
                    provider_factories.RemoveChild(node);
                    modified = true;
                    break;
                }
            }
            if (modified)
                 document.Save(filename);
        }


        private static XmlNode GetNode(XmlNodeList list, string name)
        {
            // Both names are lowercased with the current culture, which makes the match
            // case-insensitive. The first matching node wins, and null is returned when nothing
            // matches.
            name = name.ToLower(CultureInfo.CurrentCulture);

            foreach (XmlNode node in list)
            {
                string nodeName = node.Name.ToLower(CultureInfo.CurrentCulture);
                if (nodeName.Equals(name))
                    return node;
            }
            return null;
        }
    }
}
