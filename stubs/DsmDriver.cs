// Stands in for the ONTAP DSM driver and Windows MPIO behind their WMI methods, a device that is
// not rebuilt here: each call makes its change on the WMI stand-in's repository file, writes the
// file, and answers as the cmdlets expect.
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    internal static class DsmDriver
    {
        private const uint Success = 0x20000000;
        private const uint InvalidPath = 0xE0010003;

        private static readonly Dictionary<string, string[]> Methods = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "ONTAPDSM_LUNINFO", new[] { "SetEnabled", "SetDisabled", "SetActive", "SetPassive", "SetWeight", "UpdateRTPG", "ClearCounters" } },
            { "DSM_LB_Operations", new[] { "DsmSetLoadBalancePolicy" } },
            { "MPIO_WMI_METHODS", new[] { "SetDSMCounters" } }
        };

        private static readonly Dictionary<string, int> PathStates = new Dictionary<string, int> { { "setenabled", 2 }, { "setdisabled", 6 }, { "setactive", 1 }, { "setpassive", 2 } };

        /// <summary>Fails, as WMI does, for a method that the class doesn't have.</summary>
        internal static void Check(string className, string methodName)
        {
            if (className == null || !Methods.TryGetValue(className, out string[] names) || !names.Contains(methodName, StringComparer.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Method not found: " + className + "." + methodName);
            }
        }

        internal static ManagementBaseObject Invoke(ManagementObject target, string methodName, ManagementBaseObject inParams)
        {
            Check(target.ClassName, methodName);
            Repository repository = Repository.Open(target.Scope);
            List<ManagementObject> all = repository.Instances(target.Scope);
            ManagementObject self = all[target.Index];
            ManagementBaseObject outParams = new ManagementBaseObject("__PARAMETERS");
            string method = methodName.ToLowerInvariant();
            if (method == "clearcounters")
            {
                foreach (ManagementBaseObject path in (ManagementBaseObject[])self["Paths"])
                {
                    ((ManagementBaseObject)path["PerformanceData"]).Items.ForEach(counter => counter.Value = 0);
                }
            }
            else if (method == "dsmsetloadbalancepolicy")
            {
                SetLoadBalancePolicy(all.Where(o => Cim.Same(InstanceName(o), InstanceName(self))), (ManagementBaseObject)inParams["LoadBalancePolicy"]);
                outParams["Status"] = 0u;
            }
            else if (method == "setdsmcounters")
            {
                foreach (ManagementObject registered in all.Where(o => Cim.Same(o.ClassName, "MPIO_REGISTERED_DSM")))
                {
                    foreach (ManagementBaseObject dsm in ((ManagementBaseObject[])registered["DsmParameters"]).Where(d => Convert.ToUInt64(d["DsmContext"]) == Convert.ToUInt64(inParams["DsmContext"])))
                    {
                        dsm["DsmCounters"] = inParams["DsmCounters"];
                    }
                }
            }
            else
            {
                outParams["ReturnCode"] = SetPath(all, self, method, inParams);
            }
            repository.Save();
            return outParams;
        }

        private static string InstanceName(ManagementBaseObject o)
        {
            return o.Find("InstanceName")?.Value as string;
        }

        /// <summary>Changes the path of the LUN whose DsmId is the DsmID in-parameter.</summary>
        private static uint SetPath(List<ManagementObject> all, ManagementObject lun, string method, ManagementBaseObject inParams)
        {
            ManagementBaseObject[] paths = (ManagementBaseObject[])lun["Paths"];
            ManagementBaseObject path = paths.FirstOrDefault(p => Convert.ToUInt32(p["DsmId"]) == Convert.ToUInt32(inParams["DsmID"]));
            if (path == null)
            {
                return InvalidPath;
            }
            if (method == "setactive")
            {
                foreach (ManagementBaseObject other in paths.Where(p => p != path && Convert.ToUInt32(p["PathState"]) == 1))
                {
                    other["PathState"] = 2;
                }
            }
            if (method == "setweight")
            {
                foreach (ManagementObject policy in all.Where(o => (Cim.Same(o.ClassName, "DSM_QueryLBPolicy") || Cim.Same(o.ClassName, "DSM_QueryLBPolicy_V2"))
                    && Cim.Same(InstanceName(o), InstanceName(lun))))
                {
                    foreach (ManagementBaseObject entry in (ManagementBaseObject[])((ManagementBaseObject)policy["LoadBalancePolicy"])["DSM_Paths"])
                    {
                        if (Convert.ToUInt64(entry["DsmPathId"]) == Convert.ToUInt64(path["PathId"]))
                        {
                            entry["PathWeight"] = inParams["Weight"];
                        }
                    }
                }
            }
            if (PathStates.TryGetValue(method, out int state))
            {
                path["PathState"] = state;
            }
            return Success;
        }

        /// <summary>Gives the LUN the policy: DSM_QueryLBPolicy takes it whole, the others its number and primary paths.</summary>
        private static void SetLoadBalancePolicy(IEnumerable<ManagementObject> lun, ManagementBaseObject policy)
        {
            uint number = Convert.ToUInt32(policy["LoadBalancePolicy"]);
            ManagementBaseObject[] givenPaths = (ManagementBaseObject[])policy["DSM_Paths"];
            foreach (ManagementObject o in lun)
            {
                if (Cim.Same(o.ClassName, "DSM_QueryLBPolicy"))
                {
                    o["LoadBalancePolicy"] = policy;
                }
                else if (Cim.Same(o.ClassName, "DSM_QueryLBPolicy_V2"))
                {
                    ManagementBaseObject current = (ManagementBaseObject)o["LoadBalancePolicy"];
                    current["LoadBalancePolicy"] = number;
                    foreach (ManagementBaseObject entry in (ManagementBaseObject[])current["DSM_Paths"])
                    {
                        ManagementBaseObject given = givenPaths.FirstOrDefault(p => Convert.ToUInt64(p["DsmPathId"]) == Convert.ToUInt64(entry["DsmPathId"]));
                        if (given != null)
                        {
                            entry["PrimaryPath"] = given["PrimaryPath"];
                        }
                    }
                }
                else if (Cim.Same(o.ClassName, "ONTAPDSM_LUNINFO"))
                {
                    o["OntapDSMLoadBalancePolicy"] = number;
                }
            }
        }
    }
}
