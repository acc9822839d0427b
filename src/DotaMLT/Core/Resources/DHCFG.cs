namespace DotaMLT.Core.Resources
{
    /// <summary>
    /// The tool's configuration, woken by DHRC's static constructor. Nothing reads a setting yet, so it
    /// holds none.
    /// </summary>
    public class DHCFG
    {
        public static void WakeUp()
        {
        }
    }
}
