using System.Text.RegularExpressions;

namespace SelleLia
{
    internal static class PridanorOpenAiResearchPolicy
    {
        // A driver candidate counts only when it is a strictly newer numeric version
        // served over HTTPS from the vendor's official domain.
        internal static bool OfficialNewerGpuDriver(string vendor,string installed,string candidate,string url,string match)
        {
            System.Version cv,iv;
            // The match value must be EXACT or FAMILY. The candidate needs 2–4 numeric parts, so
            // "551" fails, and it must be strictly greater: "551.86" beats "551.61", but an equal
            // version fails.
            if((match!="EXACT" && match!="FAMILY") ||
               !Regex.IsMatch(candidate??"","^\\d+(?:\\.\\d+){1,3}$") ||
               !System.Version.TryParse(candidate,out cv) || !System.Version.TryParse(installed,out iv) || cv<=iv)return false;
            // This requires HTTPS and rejects URLs that carry user info.
            System.Uri u; if(!System.Uri.TryCreate(url,System.UriKind.Absolute,out u) || u.Scheme!="https" || u.UserInfo.Length>0)return false;
            string host=vendor=="NVIDIA"?"nvidia.com":vendor=="AMD"?"amd.com":vendor=="INTEL"?"intel.com":"";
            // The host must equal the vendor domain or be a dot-separated subdomain of it, so
            // "evilnvidia.com" fails. Vendor names are case-sensitive.
            return host.Length>0 && (u.Host==host || u.Host.EndsWith("."+host,System.StringComparison.OrdinalIgnoreCase));
        }
    }
}
