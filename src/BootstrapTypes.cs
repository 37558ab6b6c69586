/*
 * Data shapes for the signed startup configuration plus an HTTP client with fixed limits.
 * BootstrapConfig and its PakSpec entries are filled from JSON by the loader, SignedConfig carries
 * them together with the raw bytes and signature, and TimeoutWebClient applies the same limits to
 * every request.
 */
using System;
using System.Net;

namespace NorteTra
{
    /// <summary>
    /// Property names match the JSON keys exactly. schema must equal 1, and zone 2 is offered only
    /// when zone2_server_list_url and zone2_paks are both present.
    /// </summary>
    internal sealed class BootstrapConfig
    {
        public int schema { get; set; }
        public string issued_at { get; set; }
        public string expires_at { get; set; }
        public string[] bootstrap_urls { get; set; }
        public string patch_base_url { get; set; }
        public string server_list_url { get; set; }
        public string news_url { get; set; }
        public string register_url { get; set; }
        public string activity_url { get; set; }
        public string recharge_url { get; set; }
        public string zone2_name { get; set; }
        public string zone2_server_list_url { get; set; }
        public PakSpec[] zone2_paks { get; set; }
    }

    /// <summary>
    /// name, group and sha256 are each pattern-checked before use, and sha256 is compared as
    /// lowercase hex.
    /// </summary>
    internal sealed class PakSpec
    {
        public string name { get; set; }
        public string group { get; set; }
        public string url { get; set; }
        public string sha256 { get; set; }
    }

    internal sealed class TimeoutWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest req = base.GetWebRequest(address);
            // 12000 ms, i.e. 12 seconds, both for the request and for each read or write.
            req.Timeout = 12000;
            HttpWebRequest http = req as HttpWebRequest;
            if (http != null)
            {
                http.ReadWriteTimeout = 12000;
                http.UserAgent = "PelnoBex-Bootstrap/1.0";
                http.AllowAutoRedirect = true;
                http.MaximumAutomaticRedirections = 3;
            }
            return req;
        }
    }

    internal sealed class SignedConfig
    {
        public byte[] JsonBytes;
        public string SignatureText;
        public BootstrapConfig Config;
        public string Source;
    }
}
