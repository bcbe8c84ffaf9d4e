/*
 * Wraps the website's JSON API under /api/v1 and the wallpaper file downloads. Send builds every
 * request: it attaches the saved desktop token or guest cookie, caps the response size and turns
 * error bodies into ApiException. The other methods are thin calls on top of it. The Secrets
 * object is shared and changed in place, so a guest cookie stored by one call is sent by the next.
 */
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace NorvaNo;
sealed class CosmosApi:IDisposable{
 readonly HttpClient client;
 readonly Uri origin;
 readonly Secrets secrets;
 public CosmosApi(string site,Secrets secrets,HttpMessageHandler?transport=null){
  origin=State.Origin(site);this.secrets=secrets;
  // Any stored credential, even an API key alone, ties the secrets to the site authority they were
  // saved for. Constructing against another authority fails before a client exists.
  if((secrets.DesktopToken.Length>0||secrets.ApiKey.Length>0||secrets.GuestCookie.Length>0)&&secrets.Site!=origin.GetLeftPart(UriPartial.Authority))throw new InvalidOperationException("Credentials belong to another website. Disconnect before changing the website.");
  // Redirects are not followed and the handler keeps no cookie jar, so cookies travel only through
  // the explicit header set in Send.
  HttpMessageHandler handler=transport??new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false};
  client=new(handler){Timeout=TimeSpan.FromSeconds(90)};
 }
 public async Task<JsonElement> Send(string method,string path,object?body,CancellationToken ct,bool authenticated=true){
  using var request=new HttpRequestMessage(new HttpMethod(method),new Uri(origin,"/api/v1"+path));
  HttpResponseMessage? response=null;
  try{request.Headers.UserAgent.ParseAdd("WallRoveWindows/"+State.Version);
   if(authenticated){
    // A desktop token wins over a guest cookie. The API key is never sent as a header, only in the
    // /connection body.
    if(secrets.DesktopToken.Length>0)request.Headers.Authorization=new(CosmosConstants.BearerScheme,secrets.DesktopToken);
    else if(secrets.GuestCookie.Length>0)request.Headers.Add(CosmosConstants.CookieHeader,secrets.GuestCookie);
   }
   // These two headers are added only when there is a body. A string body is sent unchanged;
   // anything else is serialized with State.Json.
   if(body!=null){request.Headers.Add("Origin",origin.GetLeftPart(UriPartial.Authority));
    request.Headers.Add("X-Cosmos-Request","1");
    request.Content=new StringContent(body as string??JsonSerializer.Serialize(body,State.Json),System.Text.Encoding.UTF8,"application/json");}
   response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct);
   // Error bodies must also be JSON within 4 MiB. Anything unparsable becomes an ApiException
   // carrying only the status and a fixed message.
   var bytes=await ReadBounded(response.Content,4194304,ct);
   JsonElement doc;
   try{doc=JsonSerializer.Deserialize<JsonElement>(bytes);}
   catch(JsonException){throw new ApiException((int)response.StatusCode,CosmosConstants.UnexpectedResponseMessage,null,null);}
   if(!response.IsSuccessStatusCode){var message=doc.TryGetProperty("message",out var m)?m.GetString():"Request failed.";
    var requestId=doc.TryGetProperty("requestId",out var rid)&&rid.ValueKind==JsonValueKind.String?rid.GetString():null;
    // A request ID that is not 1 to 100 characters from that set is dropped.
    if(requestId!=null&&!Regex.IsMatch(requestId,"^[A-Za-z0-9_=/+-]{1,100}$"))requestId=null;
    var code=doc.TryGetProperty(CosmosConstants.ErrorCode,out var errorCode)&&errorCode.ValueKind==JsonValueKind.String?errorCode.GetString():null;
    throw new ApiException((int)response.StatusCode,message??"Request failed.",requestId,code);}
   if(path=="/session/guest"&&response.Headers.TryGetValues("Set-Cookie",out var cookies)){
    // Each header is cut to its name=value part before the first semicolon. SingleOrDefault throws
    // if two cookies carry the guest prefix.
    string? guestCookie=cookies.Select(c=>c.Split(';')[0]).SingleOrDefault(c=>c.StartsWith(CosmosConstants.GuestCookiePrefix));
    if(guestCookie!=null){secrets.GuestCookie=guestCookie;State.SaveSecrets(secrets);}
   }
   return doc;
 }finally{response?.Dispose();}}
 public Task<JsonElement> Read(string path,CancellationToken ct,bool authenticated=true)=>Send("GET",path,null,ct,authenticated);
 public async Task<Model[]> Models(string provider,CancellationToken ct){
  var doc=await Read(provider=="openrouter"?"/openrouter/models":"/models",ct,false);
  // Only models that are available, need no input image and use one of the three size policies are
  // returned. A missing models property throws.
  return JsonSerializer.Deserialize<Model[]>(doc.GetProperty("models"),State.Json)!.Where(m=>m.Available&&!m.RequiresImage&&new[]{"openai","seedream","custom"}.Contains(m.SizePolicy)).ToArray();}
 public async Task<string>SessionOwner(CancellationToken ct){var session=await Read("/session",ct);
  if(session.TryGetProperty("profile",out var profile)&&profile.ValueKind==JsonValueKind.Object&&profile.TryGetProperty("id",out var id)&&id.ValueKind==JsonValueKind.String){var value=id.GetString();if(value?.Length>0)return value;}
  throw new InvalidOperationException("Reconnect the account or guest session used for this request.");
 }
 public async Task<string>EnsureGenerationAccess(Settings settings,CancellationToken ct){
  if(secrets.DesktopToken.Length>0)return await SessionOwner(ct);
  if(secrets.ApiKey.Length==0||secrets.ApiKeyProvider!=settings.Provider)throw new InvalidOperationException("Connect a website account or enter an API key for the selected provider.");
  // The guest session must come first, because the authenticated /connection call below can only
  // carry the cookie that Send stores here.
  if(secrets.GuestCookie.Length==0)await Send("POST","/session/guest",new{},ct,false);
  await Send("POST","/connection",new{provider=settings.Provider,key=secrets.ApiKey,remember=false},ct);
  return await SessionOwner(ct);}
 public async Task<string>PromptIdea(Settings settings,IReadOnlyList<string>recent,CancellationToken ct){
  var response=await Send("POST","/prompt-ideas",new{tags=State.Tags(settings.PromptTags),directions=settings.SurpriseDirections.Trim(),recent},ct);
  var idea=response.GetProperty("prompt").GetString()?.Trim();
  if(idea==null||idea.Length<20||idea.Length>600)throw new InvalidDataException("The website returned an invalid suggestion.");
  return idea;}
 public async Task<string>Download(Wallpaper wallpaper,CancellationToken ct,string? ownedDraftId=null){
  if(!Guid.TryParse(wallpaper.Id,out _))throw new InvalidDataException("Invalid wallpaper ID.");
  // Full is preferred over File, and a relative value resolves against the origin, so
  // "/images/ID/wallpaper.jpg" becomes that path on the configured site.
  var uri=new Uri(origin,wallpaper.Full??wallpaper.File??throw new InvalidDataException("Wallpaper download is unavailable."));
  bool publishedUrl=wallpaper.Status=="published"&&uri.Authority==origin.Authority&&uri.AbsolutePath=="/images/"+wallpaper.Id+"/wallpaper.jpg";
  // A draft URL is accepted only when the caller names the same ID as its own draft. It must also
  // be a signed S3 object on the default port with the exact drafts path.
  bool draftUrl=wallpaper.Status=="draft"&&ownedDraftId==wallpaper.Id&&uri.IsDefaultPort&&uri.Host.EndsWith(".amazonaws.com",StringComparison.OrdinalIgnoreCase)&&Regex.IsMatch(uri.Host,@"^[a-z0-9.-]+\.s3[.-][a-z0-9-]+\.amazonaws\.com$")&&uri.AbsolutePath=="/drafts/"+wallpaper.Id+"/wallpaper.jpg"&&uri.Query.Contains("X-Amz-Signature=",StringComparison.OrdinalIgnoreCase);
  if(uri.Scheme!=Uri.UriSchemeHttps||uri.UserInfo.Length!=0||!(publishedUrl||draftUrl))throw new InvalidDataException("Unexpected wallpaper download address.");
  using var response=await client.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,ct);response.EnsureSuccessStatusCode();
  // The client has no default headers, so neither the token nor the cookie is sent with this
  // download. Decoding with validation checks that the bytes are an image and gives the dimensions
  // to compare.
  var bytes=await ReadBounded(response.Content,40*1024*1024,ct);using var ms=new MemoryStream(bytes);using var image=System.Drawing.Image.FromStream(ms,false,true);
  if(image.Width!=wallpaper.Width||image.Height!=wallpaper.Height)throw new InvalidDataException("Downloaded dimensions differ from the wallpaper record.");
  var folder=Path.Combine(State.Root,"wallpapers");Directory.CreateDirectory(folder);var path=Path.Combine(folder,wallpaper.Id+".jpg");
  // Writing to a .tmp file and then moving it over the target means the final path only ever holds
  // a complete download.
  await File.WriteAllBytesAsync(path+".tmp",bytes,ct);File.Move(path+".tmp",path,true);return path;}
 public async Task<int>Like(string id,CancellationToken ct){
  if(!Guid.TryParse(id,out _))throw new InvalidOperationException("This wallpaper has no saved website link.");
  // With no token or cookie, the current site is stamped into the secrets before a guest session
  // is created, so the stored cookie is tied to this site.
  if(secrets.DesktopToken.Length==0&&secrets.GuestCookie.Length==0){secrets.Site=origin.GetLeftPart(UriPartial.Authority);await Send("POST","/session/guest",new{},ct,false);}
  var response=await Send("PUT","/wallpapers/"+id+"/like",new{liked=true},ct);
  return response.GetProperty("likes").GetInt32();}
 internal static async Task<byte[]>ReadBounded(HttpContent content,int max,CancellationToken ct){
  // A declared length over the limit is rejected up front. A missing length compares false and
  // falls through to the streaming check, which caps chunked or understated bodies: with max
  // 4194304, a 500-byte chunk arriving after 4194000 bytes throws.
  if(content.Headers.ContentLength>max)throw new InvalidDataException("Response is too large.");
  await using var input=await content.ReadAsStreamAsync(ct);using var output=new MemoryStream();var buffer=new byte[81920];int n;
  while((n=await input.ReadAsync(buffer,ct))>0){if(output.Length+n>max)throw new InvalidDataException("Response is too large.");output.Write(buffer,0,n);}
  return output.ToArray();
 }
 public void Dispose()=>client.Dispose();
}
static class CosmosConstants{
 public const string BearerScheme="Bearer";
 public const string CookieHeader="Cookie";
 public const string GuestCookiePrefix="__Host-cosmos_guest_v2=";
 public const string UnexpectedResponseMessage="The website returned an unexpected response. Check the website address and deployment.";
 public const string ErrorCode="code";
}
