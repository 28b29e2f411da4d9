/*
 * Registers a PowerShell snap-in that exposes nine cmdlets and one formatting file under a single
 * snap-in name. PowerShell reads the Cmdlets and Formats properties when the snap-in is loaded.
 * Each getter builds its collection on the first read and returns that same collection afterwards,
 * so the entries are created only once for each instance.
 */
using Microsoft.Win32;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace galdalor
    {
    /// <summary>
    /// RunInstaller(true) lets installer tools such as InstallUtil find this class and register the
    /// snap-in, recording the Name, Vendor and Description values below.
    /// </summary>
    [RunInstaller(true)]
    public class DormedorCmdletSnapIn : CustomPSSnapIn
        {
        /// <summary>
        /// Null until Cmdlets is first read; it then caches the list that getter built.
        /// </summary>
        private Collection<CmdletConfigurationEntry> _cmdlets = null;
        private Collection<FormatConfigurationEntry> _formats = null;
        
        public override string Description
            {
            get { return "Snapin for Data ONTAP(R) DSM multipath management cmdlets"; }
            }

        public override string Name
            {
            get { return "dormedor"; }
            }

        public override string Vendor
            {
            get { return "GaldaLor"; }
            }

        /// <summary>
        /// Each entry pairs a cmdlet name with the type that implements it and with a help file;
        /// every entry here points at the same help file.
        /// </summary>
        public override Collection<CmdletConfigurationEntry> Cmdlets
            {
            get
                {
                if (_cmdlets == null)
                    {
                    _cmdlets = new Collection<CmdletConfigurationEntry>();
                    _cmdlets.Add(new CmdletConfigurationEntry("Get-Sandisk", typeof(GetSandiskCommand), "dormedor.dll-Help.xml"));
                    _cmdlets.Add(new CmdletConfigurationEntry("Set-Sandisk", typeof(SetSandiskCommand), "dormedor.dll-Help.xml"));
                    _cmdlets.Add(new CmdletConfigurationEntry("Get-Sanpath", typeof(GetSanpathCommand), "dormedor.dll-Help.xml"));
                    _cmdlets.Add(new CmdletConfigurationEntry("Set-Sanpath", typeof(SetSanpathCommand), "dormedor.dll-Help.xml"));
                    _cmdlets.Add(new CmdletConfigurationEntry("Get-Sanstats", typeof(GetSanstatsCommand), "dormedor.dll-Help.xml"));
                    _cmdlets.Add(new CmdletConfigurationEntry("Clear-Sanstats", typeof(ClearSanstatsCommand), "dormedor.dll-Help.xml"));
                    _cmdlets.Add(new CmdletConfigurationEntry("Get-Ontapdsmparams", typeof(GetOntapdsmparamsCommand), "dormedor.dll-Help.xml"));
                    _cmdlets.Add(new CmdletConfigurationEntry("Set-Ontapdsmparams", typeof(SetOntapdsmparamsCommand), "dormedor.dll-Help.xml"));
                    _cmdlets.Add(new CmdletConfigurationEntry("Update-TPG", typeof(UpdateTPGCommand), "dormedor.dll-Help.xml"));
                    }
                return _cmdlets;
                }
            }

        /// <summary>
        /// Supplies the one formatting file that controls how these cmdlets' output objects are
        /// displayed; like Cmdlets, it is built on the first read and cached in _formats.
        /// </summary>
        public override Collection<FormatConfigurationEntry> Formats
            {
            get
                {
                if (_formats == null)
                    {
                    _formats = new Collection<FormatConfigurationEntry>();
                    _formats.Add(new FormatConfigurationEntry("dormedor.Format.ps1xml"));
                    }
                return _formats;
                }
            }
        }
    }
