/*
 * Gates product features on a signed licence grant and stages verified installer updates.
 * LicenceManager turns provider replies or the cached token into a parsed grant, and the grant's
 * offline window decides feature access when enforcement is on. UpdateService fetches a signed
 * channel document, and UpdateOffer checks its signature, channel, version order and download
 * metadata. Download streams the installer, verifies it and then writes ready.jws, and Ready
 * re-checks both before use.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
sealed class LicenceManager {
 readonly ServiceConfiguration config;readonly ILicenceStore store;readonly ILicenceProvider api;readonly string device;
 /// <summary>
 /// Grant and token are set and cleared together, and Refresh and Deactivate refuse to contact the
 /// server while token is empty.
 /// </summary>
 public LicenceGrant Grant;public string Status="Not activated";public DateTime? LastVerified;string token="";
 public LicenceManager(ServiceConfiguration config,ILicenceStore store,ILicenceProvider api,string device){this.config=config;this.store=store;this.api=api;this.device=device;}
 /// <summary>
 /// A lapsed offline window overrides the stored Status, and with no grant at all Status shows as
 /// it is.
 /// </summary>
 public string CurrentStatus{get{return Grant==null||Grant.OfflineValid(DateTime.UtcNow)?Status:"Online validation required";}}
 /// <summary>
 /// Unknown features are refused even when enforcement is off; otherwise the grant must exist, be
 /// inside its window at the current UTC time and list the feature.
 /// </summary>
 public bool Allows(string feature){if(!ProductFeatures.Valid(feature))return false;if(!config.EnforceLicensing)return true;return Grant!=null&&Grant.OfflineValid(DateTime.UtcNow)&&Grant.Features.Contains(feature);}
 public string Policy{get{return config.EnforceLicensing?"Signed licence permissions enforced":"Public beta preview · all scouting features available; not a paid activation";}}
 /// <summary>
 /// State is reset first so a token that fails verification leaves no grant behind, and any
 /// exception, including one from the store, becomes the unverified status. A grant outside its
 /// window still loads, so Allows refuses it while Refresh can still send its token.
 /// </summary>
 public void LoadCached(DateTime now){Grant=null;token="";LastVerified=null;try{string t=store.Read();if(t.Length==0){Status="Not activated";return;}Grant=LicenceGrant.Parse(t,config.LicencePublicKey,device,now);token=t;LastVerified=Grant.Issued;Status=Grant.OfflineValid(now)?"Cached activation · offline window valid":"Online validation required";}catch(Exception error){Status="Cached activation could not be verified";ProductLog.Write("WARN","licence.cache_unverified",error);}}
 /// <summary>
 /// An empty key returns a prompt without contacting the provider.
 /// </summary>
 public string Activate(string email,string key,DateTime now){if(key.Length==0)return "Enter your licence key.";return Apply(api.Activate(email,key,device),now);}
 /// <summary>
 /// With refresh set to true, an invalid_key reply also wipes the stored activation.
 /// </summary>
 public string Refresh(DateTime now){if(token.Length==0)return "Activate a licence first.";return Apply(api.Validate(token,device),now,true);}
 /// <summary>
 /// For activated or valid, the token must parse and fall inside its offline window before
 /// store.Write runs. The fields change only after the write succeeds, so any failure keeps the
 /// previous grant. Revoked or expired clears the store, the grant and the token, while
 /// device_limit and not_configured change nothing. Any other code keeps a still-valid cached
 /// grant; otherwise only Status changes.
 /// </summary>
 string Apply(LicenceReply reply,DateTime now,bool refresh=false){if(reply.Code=="activated"||reply.Code=="valid"){try{var next=LicenceGrant.Parse(reply.Token,config.LicencePublicKey,device,now);if(!next.OfflineValid(now))throw new InvalidDataException();store.Write(reply.Token);Grant=next;token=reply.Token;LastVerified=now;Status="Activated";ProductLog.Write("INFO","licence.verified");return "Activated. Your signed offline window ends "+next.NextValidation.ToLocalTime().ToString("g")+".";}catch(Exception error){ProductLog.Write("WARN","licence.token_rejected",error);return "Activation response could not be verified or saved. Existing activation was not replaced.";}}if(reply.Code=="revoked"||reply.Code=="expired"){store.Delete();Grant=null;token="";Status="Online validation required";return "The server reports this activation is no longer valid.";}if(reply.Code=="invalid_key"){if(refresh){store.Delete();Grant=null;token="";Status="Activation no longer verified";}return "Invalid licence key or activation.";}if(reply.Code=="device_limit")return "Device limit reached. Deactivate another installation through your future licence support service.";if(reply.Code=="not_configured")return config.EnforceLicensing?"Online activation is not configured. Contact the release publisher.":"Online activation is not configured for this beta. Preview features remain available.";if(Grant!=null&&Grant.OfflineValid(now)){Status="Server unavailable · using cached activation";ProductLog.Write("WARN","licence.cached_offline");return "Licence server unavailable. Using your valid cached activation.";}Status="Online validation required";return "Licence server unavailable. Try again later. Your activation has not been renewed.";}
 /// <summary>
 /// State is cleared only when the server answers deactivated, and any other reply leaves the
 /// grant, the token and the store untouched.
 /// </summary>
 public string Deactivate(DateTime now){if(token.Length==0)return "This device has no stored activation.";var reply=api.Deactivate(token,device);if(reply.Code!="deactivated")return "Deactivation was not confirmed. Cached activation has been retained; try again later.";store.Delete();Grant=null;token="";LastVerified=null;Status="Not activated";ProductLog.Write("INFO","licence.deactivated");return "This device has been deactivated.";}
}
/// <summary>
/// Accepts MAJOR.MINOR.PATCH plus at most one hyphen-led prerelease of dot-separated alphanumeric
/// identifiers. For example, 0.13.8-beta.1 gives 0, 13 and 8 with Pre holding beta and 1, while
/// 1.2.3-rc-1 fails because it splits into three hyphen parts.
/// </summary>
sealed class ProductVersion:IComparable<ProductVersion> {public int Major,Minor,Patch;public string[] Pre;public static ProductVersion Parse(string text){if(text==null||text.Length>80)throw new FormatException("Invalid version.");var p=text.Split('-');if(p.Length>2)throw new FormatException("Invalid version.");var n=p[0].Split('.');int a,b,c;if(n.Length!=3||!int.TryParse(n[0],out a)||!int.TryParse(n[1],out b)||!int.TryParse(n[2],out c)||a<0||b<0||c<0)throw new FormatException("Invalid version.");var v=new ProductVersion{Major=a,Minor=b,Patch=c,Pre=p.Length==1?new string[0]:p[1].Split('.')};foreach(var x in v.Pre)if(x.Length==0||!Regex.IsMatch(x,"^[A-Za-z0-9]+$"))throw new FormatException("Invalid prerelease.");return v;}
 /// <summary>
 /// When the numbers are equal, a release outranks any prerelease. Identifiers then compare
 /// pairwise: numeric ones by value, a numeric one below an alphanumeric one, and otherwise
 /// ordinally, with the longer list winning a tie. So beta.9 &lt; beta.10 &lt; beta.10.1 &lt; the
 /// release.
 /// </summary>
 public int CompareTo(ProductVersion other){int c=Major.CompareTo(other.Major);if(c==0)c=Minor.CompareTo(other.Minor);if(c==0)c=Patch.CompareTo(other.Patch);if(c!=0)return c;if(Pre.Length==0||other.Pre.Length==0)return Pre.Length==other.Pre.Length?0:(Pre.Length==0?1:-1);for(int i=0;i<Math.Min(Pre.Length,other.Pre.Length);i++){int x,y;bool a=int.TryParse(Pre[i],out x),b=int.TryParse(other.Pre[i],out y);c=(a&&b)?x.CompareTo(y):(a!=b?(a?-1:1):string.CompareOrdinal(Pre[i],other.Pre[i]));if(c!=0)return c;}return Pre.Length.CompareTo(other.Pre.Length);}
}
sealed class UpdateOffer { public string Version,Channel,Url,Sha256,Notes,Token;public long Size;
 /// <summary>
 /// The signature is checked before any field is read. The version must be strictly newer than
 /// current and stable refuses prereleases. The URL must end in .exe, the hash must be 64 hex
 /// digits and the size must lie between 1024 bytes and 200 MiB.
 /// </summary>
 public static UpdateOffer Parse(string token,string key,string channel,string current){var f=SignedEnvelope.Verify(token,key);var o=new UpdateOffer{Version=SignedEnvelope.Text(f,"version"),Channel=SignedEnvelope.Text(f,"channel"),Url=SignedEnvelope.Text(f,"url"),Sha256=SignedEnvelope.Text(f,"sha256"),Notes=SignedEnvelope.Text(f,"notes"),Size=SignedEnvelope.Integer(f,"size"),Token=token};var next=ProductVersion.Parse(o.Version);if(channel!=o.Channel||(channel!="stable"&&channel!="beta")||(channel=="stable"&&next.Pre.Length>0)||next.CompareTo(ProductVersion.Parse(current))<=0)throw new InvalidDataException("No newer version for this channel.");ServiceConfiguration.ValidateUrl(o.Url);if(o.Url.Length==0||!o.Url.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)||!Regex.IsMatch(o.Sha256,"^[a-fA-F0-9]{64}$")||o.Size<1024||o.Size>209715200||o.Notes.Length>4000)throw new InvalidDataException("Update metadata could not be validated.");return o;}
}
sealed class UpdateService {
 /// <summary>
 /// The installer is staged under one fixed name, so each download replaces the previous one.
 /// </summary>
 readonly ServiceConfiguration config;readonly string folder;public UpdateOffer Offer;public string StagedFile{get{return Path.Combine(folder,"ObtaVoSetup.exe");}}
 public string State="Not checked";
 public UpdateService(ServiceConfiguration config,string stagingFolder=null){this.config=config;folder=stagingFolder??AppPaths.Updates;}
 public string Check(string channel){Offer=null;if(config.UpdateUrl.Length==0){State="Updates are not configured for this beta";return State;}try{var req=SecureHttp.Request(config.UpdateUrl.TrimEnd('/')+"/"+channel+".jws","GET");string text;using(var response=(HttpWebResponse)req.GetResponse())text=SecureHttp.Read(response,65536);var f=SignedEnvelope.Verify(text,config.UpdatePublicKey);if(SignedEnvelope.Text(f,"channel")!=channel)throw new InvalidDataException();var version=SignedEnvelope.Text(f,"version");var p=ProductVersion.Parse(version);if(channel=="stable"&&p.Pre.Length!=0)throw new InvalidDataException();if(p.CompareTo(ProductVersion.Parse(BuildInfo.Version))<=0){State="You are up to date on "+channel;ProductLog.Write("INFO","update.current");return State;}Offer=UpdateOffer.Parse(text,config.UpdatePublicKey,channel,BuildInfo.Version);State="Update available · "+Offer.Version;ProductLog.Write("INFO","update.available");return State;}catch(Exception error){State="Update check unavailable; ObtaVo can still be used";ProductLog.Write("WARN","update.check_unavailable",error);return State;}}
 /// <summary>
 /// The signed token is parsed again so only verified values drive the download. The byte count is
 /// checked on every chunk, so an absent or understated length still cannot exceed the signed size.
 /// Progress fires only when the whole percentage changes: with 3,276,800 bytes, each 32768-byte
 /// chunk adds 1. ready.jws is written only after verification and the move, and failures set State
 /// and rethrow.
 /// </summary>
 public void Download(UpdateOffer offer,Action<int> progress){if(offer==null)throw new InvalidOperationException("Check for updates first.");var verified=UpdateOffer.Parse(offer.Token,config.UpdatePublicKey,offer.Channel,BuildInfo.Version);Directory.CreateDirectory(folder);string temp=StagedFile+".download";try{var request=SecureHttp.Request(verified.Url,"GET");using(var response=(HttpWebResponse)request.GetResponse()){if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>verified.Size)throw new InvalidDataException("Invalid update download.");using(var source=response.GetResponseStream())using(var target=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){byte[]buffer=new byte[32768];long total=0;int lastPercent=-1,read;while((read=source.Read(buffer,0,buffer.Length))>0){total+=read;if(total>verified.Size)throw new InvalidDataException("Update exceeds the signed size.");target.Write(buffer,0,read);int percent=(int)(100*total/verified.Size);if(percent!=lastPercent){lastPercent=percent;progress(percent);}}}}VerifyFile(temp,verified);if(File.Exists(StagedFile))File.Delete(StagedFile);File.Move(temp,StagedFile);AppPaths.Atomic(Path.Combine(folder,"ready.jws"),System.Text.Encoding.ASCII.GetBytes(verified.Token));State="Update ready · restart to install "+verified.Version;ProductLog.Write("INFO","update.download_verified");}catch{State="Update download failed; installed files were not changed";throw;}finally{if(File.Exists(temp))File.Delete(temp);}}
 /// <summary>
 /// BitConverter yields dash-separated uppercase hex, so the dashes are stripped and case is
 /// ignored when matching the signed hash.
 /// </summary>
 public static void VerifyFile(string file,UpdateOffer offer){var info=new FileInfo(file);if(!info.Exists||info.Length!=offer.Size)throw new InvalidDataException("Update size does not match signed metadata.");using(var source=File.OpenRead(file)){if(source.ReadByte()!='M'||source.ReadByte()!='Z')throw new InvalidDataException("Update is not a Windows installer.");source.Position=0;using(SHA256 hash=SHA256.Create()){string actual=BitConverter.ToString(hash.ComputeHash(source)).Replace("-","");if(!string.Equals(actual,offer.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Update checksum does not match signed metadata.");}}}
 /// <summary>
 /// Ready runs first so the staged installer is verified again before Offer and State are restored.
 /// </summary>
 public void RestoreReady(string channel){Ready(channel);var token=File.ReadAllText(Path.Combine(folder,"ready.jws"));Offer=UpdateOffer.Parse(token,config.UpdatePublicKey,channel,BuildInfo.Version);State="Update ready · restart to install "+Offer.Version;ProductLog.Write("INFO","update.staged_restored");}
 /// <summary>
 /// The token is verified again against the running version, so a staged update that is no longer
 /// newer than it throws instead of returning the path.
 /// </summary>
 public string Ready(string channel){var token=Path.Combine(folder,"ready.jws");if(!File.Exists(token)||new FileInfo(token).Length>65536)throw new InvalidDataException("No verified update is ready.");var offer=UpdateOffer.Parse(File.ReadAllText(token),config.UpdatePublicKey,channel,BuildInfo.Version);VerifyFile(StagedFile,offer);return StagedFile;}
}
static class ProductProblemView {
 /// <summary>
 /// Each button action runs inside a catch that shows a message box instead, so a failing clipboard
 /// or shell call stays inside the dialog. Restart appears only when fatal is true; it relaunches
 /// the executable with --wait-for and this process id.
 /// </summary>
 public static void Show(IWin32Window owner,string title,string help,string diagnostics,bool fatal=false){using(Form form=new Form{Text="ObtaVo · Recovery",Icon=AppIdentity.Icon,BackColor=LensTheme.Background,ForeColor=LensTheme.Text,Font=LensTheme.Body,ClientSize=new System.Drawing.Size(720,310),StartPosition=FormStartPosition.CenterParent,ShowInTaskbar=false,MinimumSize=new System.Drawing.Size(650,320)}){var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(22),RowCount=3};layout.RowStyles.Add(new RowStyle(SizeType.Absolute,65));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,47));layout.Controls.Add(new Label{Text=title,ForeColor=LensTheme.Teal,Font=new System.Drawing.Font("Segoe UI",17,System.Drawing.FontStyle.Bold),Dock=DockStyle.Fill},0,0);layout.Controls.Add(new Label{Text=help,Dock=DockStyle.Fill,ForeColor=LensTheme.Secondary},0,1);var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};Action<string,Action> addButton=delegate(string text,Action action){var button=new Button{Text=text,Width=155,Height=33,FlatStyle=FlatStyle.Flat,BackColor=LensTheme.Panel,ForeColor=LensTheme.Text};button.FlatAppearance.BorderColor=LensTheme.Border;button.Click+=delegate{try{action();}catch{MessageBox.Show(form,"That recovery action is unavailable. Close this window and restart ObtaVo.","ObtaVo");}};buttons.Controls.Add(button);};addButton("Copy diagnostics",delegate{Clipboard.SetText(diagnostics);});addButton("Open logs",delegate{Directory.CreateDirectory(AppPaths.Logs);System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppPaths.Logs){UseShellExecute=true});});if(fatal)addButton("Restart",delegate{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath,"--wait-for="+System.Diagnostics.Process.GetCurrentProcess().Id){UseShellExecute=true});form.Close();});addButton(fatal?"Close ObtaVo":"Close",delegate{form.Close();});layout.Controls.Add(buttons,0,2);form.Controls.Add(layout);form.ShowDialog(owner);}}
}
/// <summary>
/// A fixed sheet in the recovery view's style: the title fills a 128 px band and callers place their
/// body and footer below it, ending 24 px above the bottom edge.
/// </summary>
sealed class FoundationSheet : Form {
 /// <summary>
 /// The title label starts at (24,40) and spans width minus 48, leaving 24-pixel side margins.
 /// </summary>
 public FoundationSheet(string title,int width){Text="ObtaVo · "+title;Icon=AppIdentity.Icon;BackColor=LensTheme.Background;ForeColor=LensTheme.Text;Font=LensTheme.Body;ClientSize=new System.Drawing.Size(width,538);FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;StartPosition=FormStartPosition.CenterParent;ShowInTaskbar=false;Controls.Add(new Label{Text=title,ForeColor=LensTheme.Teal,Font=new System.Drawing.Font("Segoe UI",17,System.Drawing.FontStyle.Bold),Location=new System.Drawing.Point(24,40),Size=new System.Drawing.Size(width-48,60)});}
}
/// <summary>
/// Version must stay parseable by ProductVersion, because update checks compare against it and the
/// User-Agent sends it.
/// </summary>
static class BuildInfo {public const string Version="0.13.8-beta.1";public const string NumericVersion="0.13.8.0";public const string Channel="beta";}
enum ConnectionStage { Disconnected,Connecting,Reading,Ready,Error }
/// <summary>
/// Deactivate expects the reply code deactivated as confirmation.
/// </summary>
interface ILicenceProvider {LicenceReply Activate(string email,string key,string device);LicenceReply Validate(string token,string device);LicenceReply Deactivate(string token,string device);LicenceReply Status(string token,string device);}
/// <summary>
/// LoadCached treats an empty Read result as no stored activation.
/// </summary>
interface ILicenceStore {string Read();void Write(string token);void Delete();}
