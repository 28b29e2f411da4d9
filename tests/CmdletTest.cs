using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace galdalor.Tests
{
    /// <summary>
    /// Runs the cmdlets in a runspace that imports the module, as pwsh does, on a copy of the
    /// sample repository that WMI_REPOSITORY names for the test.
    /// </summary>
    public abstract class CmdletTest : IDisposable
    {
        protected const string Disk1Serial = "80C3kBQv4Hr1";
        protected const string Disk2Serial = "HnSfA4WVLCjv";

        protected readonly string Repository = Path.GetTempFileName();
        /// <summary>The errors and verbose lines of every script that the test ran.</summary>
        protected readonly List<string> Errors = new List<string>();
        protected readonly List<string> Verbose = new List<string>();

        protected CmdletTest()
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "sample-repository.xml"), Repository, true);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Repository);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            File.Delete(Repository);
        }

        /// <summary>Runs a script; gives the objects it writes, less the cmdlets' "\n" separators.</summary>
        protected List<PSObject> Run(string script)
        {
            using (PowerShell ps = PowerShell.Create(InitialSessionState.CreateDefault2()))
            {
                ps.AddCommand("Import-Module").AddParameter("Name", typeof(DormedorCommmandBase).Assembly.Location).Invoke();
                ps.Commands.Clear();
                List<PSObject> output = ps.AddScript("$VerbosePreference = 'Continue'; " + script).Invoke().Where(o => !(o.BaseObject is string)).ToList();
                Errors.AddRange(ps.Streams.Error.Select(e => e.Exception.Message));
                Verbose.AddRange(ps.Streams.Verbose.Select(v => v.Message));
                return output;
            }
        }

        protected static object Value(PSObject o, string name)
        {
            return o.Properties[name].Value;
        }

        protected static List<string> Values(IEnumerable<PSObject> objects, string name)
        {
            return objects.Select(o => Convert.ToString(Value(o, name))).ToList();
        }

        /// <summary>The instances of a class in the repository file, with the properties of each (nested ones included).</summary>
        protected IEnumerable<XElement> Instances(XDocument document, string className)
        {
            return document.Descendants("Instance").Where(i => (string)i.Attribute("Class") == className);
        }

        protected static IEnumerable<XElement> Properties(XElement instance, string name)
        {
            return instance.Descendants("Property").Where(p => (string)p.Attribute("Name") == name);
        }

        /// <summary>Changes the repository file: sets the property of each instance of the class that the filter keeps.</summary>
        protected void Edit(string className, string name, string value, Func<XElement, bool> filter = null, string type = "uint32")
        {
            XDocument document = XDocument.Load(Repository);
            foreach (XElement instance in Instances(document, className).Where(filter ?? (i => true)).ToList())
            {
                XElement property = instance.Elements("Property").FirstOrDefault(p => (string)p.Attribute("Name") == name);
                if (property == null)
                {
                    instance.Add(property = new XElement("Property", new XAttribute("Name", name), new XAttribute("Type", type)));
                }
                property.Value = value;
            }
            document.Save(Repository);
        }

        protected string Read(string className, string name, Func<XElement, bool> filter = null)
        {
            XDocument document = XDocument.Load(Repository);
            return String.Join(" ", Instances(document, className).Where(filter ?? (i => true)).SelectMany(i => Properties(i, name)).Select(p => p.Value));
        }

        protected static Func<XElement, bool> Has(string name, string value)
        {
            return i => Properties(i, name).Any(p => p.Value == value);
        }
    }
}
