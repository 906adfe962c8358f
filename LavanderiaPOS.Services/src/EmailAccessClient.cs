/*
 * Sends email verification and password reset requests to a separate access service and defines
 * the data types used for local access accounts. Send accepts only five fixed routes and posts the
 * value as JSON. It decodes an AccessResponse whatever the status is and throws with the server's
 * message when the status is not a success. Connection failures and timeouts become
 * InvalidOperationException with text saying the accesses are unchanged. AccessAccount,
 * LocalAccessRequest and AccessSaved only hold values.
 */
using System; using System.IO; using System.Linq; using System.Net; using System.Net.Http; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using Dapper; using Dalrarel.Access; namespace LavanderiaPOS.Services {
public sealed class EmailAccessClient : IDisposable {
 /// <summary>
 /// Accepts HTTPS, or HTTP to a loopback host only. It does not follow redirects, waits 15 seconds
 /// per request and buffers at most 32 KiB of a response.
 /// </summary>
 readonly HttpClient client; public EmailAccessClient(string baseUrl = null) { var u = new Uri(baseUrl ?? AppServices.RaizNube() + "lavanderia-local-acceso/api/v1/"); if (u.Scheme != "https" && !(u.Scheme == "http" && u.IsLoopback)) throw new ArgumentException("La recuperación requiere una conexión segura."); var h = new HttpClientHandler { AllowAutoRedirect = false }; client = new HttpClient(h) { BaseAddress = u, Timeout = TimeSpan.FromSeconds(15), MaxResponseContentBufferSize = 32768 }; }
/// Envía solicitudes de correo o recuperación.
public async Task<AccessResponse> Send<T>(string path, T value){ if(path!="email/start" && path!="email/confirm" && path!="reset/start" && path!="reset/confirm" && path!="reset/receipt") throw new ArgumentException("Operación de recuperación no válida."); try { using(var c=new ByteArrayContent(WireJson.Encode(value))){c.Headers.ContentType=new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");using(var r=await client.PostAsync(path,c).ConfigureAwait(false)){var b=await r.Content.ReadAsByteArrayAsync().ConfigureAwait(false);AccessResponse a;try{a=WireJson.Decode<AccessResponse>(b);}catch{throw new InvalidOperationException("El servicio de recuperación no está disponible. Inténtalo más tarde.");}if(!r.IsSuccessStatusCode)throw new InvalidOperationException(a.Message??"No fue posible completar la solicitud.");return a;}}
} catch(HttpRequestException){ throw new InvalidOperationException("No hay conexión con el servicio de correo. Tus accesos siguen sin cambios."); } catch(TaskCanceledException){ throw new InvalidOperationException("El servicio tardó demasiado. Puedes volver a intentarlo; tus accesos siguen sin cambios."); } }
/// <summary>
/// Disposing the HttpClient also disposes the handler made in the constructor.
/// </summary>
public void Dispose(){client.Dispose();} }
public sealed class AccessAccount {
 /// <summary>
 /// ToString returns Username, so lists that show accounts display the user name.
 /// </summary>
 public int UserId{get;set;} public string AccountId{get;set;} public string Certificate{get;set;} public string DeferUntil{get;set;} public string Username{get;set;} public string Email{get;set;} public override string ToString(){return Username;}
}
public sealed class LocalAccessRequest {
 /// <summary>
 /// Context decodes ContextJson again on every read and caches nothing.
 /// </summary>
 public string Id{get;set;} public int UserId{get;set;} public string Kind{get;set;} public string ContextJson{get;set;} public string Email{get;set;} public string Credential{get;set;} public string Certificate{get;set;} public long Expires{get;set;} public string Machine{get;set;} public AccessContext Context{get{return WireJson.Decode<AccessContext>(Encoding.UTF8.GetBytes(ContextJson));}}
}
/// <summary>
/// Holds the result of saving access settings: the user name, a backup value, emergency codes and
/// whether a new email code is needed.
/// </summary>
public sealed class AccessSaved{public string Username{get;set;}public string Backup{get;set;}public string[] EmergencyCodes{get;set;}public bool NeedsNewEmailCode{get;set;}}
}
