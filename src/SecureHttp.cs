/*
 * Builds HTTPS-only requests with TLS 1.2, no redirects, no decompression and fixed timeouts, and
 * reads responses as strict UTF-8 under a byte cap.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
internal static class SecureHttp {
 public static HttpWebRequest Request(string url,string method){Uri u=new Uri(url);if(u.Scheme!="https"||u.UserInfo.Length>0)throw new InvalidDataException("HTTPS is required.");ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;var r=(HttpWebRequest)WebRequest.Create(u);r.Method=method;r.AllowAutoRedirect=false;r.Timeout=10000;r.ReadWriteTimeout=15000;r.UserAgent="ObtaVo/"+BuildInfo.Version;r.AutomaticDecompression=DecompressionMethods.None;return r;}
 /// <summary>
 /// Length is checked up front and again while reading, because ContentLength is -1 when absent;
 /// the strict decoder throws on invalid bytes.
 /// </summary>
 public static string Read(HttpWebResponse response,int maximum){if((int)response.StatusCode<200||(int)response.StatusCode>=300||response.ContentLength>maximum)throw new InvalidDataException("Invalid service response.");using(var s=response.GetResponseStream())using(var m=new MemoryStream()){byte[]b=new byte[8192];int n;while((n=s.Read(b,0,b.Length))>0){if(m.Length+n>maximum)throw new InvalidDataException("Service response is too large.");m.Write(b,0,n);}return new UTF8Encoding(false,true).GetString(m.ToArray());}}
}
