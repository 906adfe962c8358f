/*
 * Thin adapters over AppServices: they expose the session's revision and user, log users in by
 * password, and read and write app_estado key/value text.
 */
namespace LavanderiaPOS.Services;
using System; using System.Collections.Generic; using System.Data;
using Dapper; using LavanderiaPOS.Core.Enums; using LavanderiaPOS.Core.Models;
public sealed class OnlineLocalSession { private readonly AppServices app; public OnlineLocalSession(AppServices app){this.app=app;} public long Revision=>app.RevisionSesion; public bool Autenticado=>app.UsuarioActual!=null; public Usuario UsuarioActual=>app.UsuarioActual; }
/// <summary>
/// Login returns null when the user is unknown, inactive or gives the wrong password, and the
/// caller cannot tell which. AutorizarPorPin always throws.
/// </summary>
public sealed class OnlineLocalAuth { private readonly AppServices app; public OnlineLocalAuth(AppServices app){this.app=app;} public Usuario Login(string name,string password){ var u=app.Usuarios.ObtenerPorUsuario(name); return u!=null&&u.Activo&&PasswordHasher.Verificar(password,u.Salt,u.PasswordHash)?u:null; } public List<string> ObtenerPermisos(int id)=>app.Usuarios.ObtenerPorId(id)?.PermisosClaves??new List<string>(); public Usuario AutorizarPorPin(string pin,string permission)=>throw new InvalidOperationException("Inicia sesión con un administrador autorizado; este sistema no usa PIN de autorización."); public static void ValidarPasswordNueva(string password)=>RecuperacionService.ValidarPassword(password); }
/// <summary>
/// Get reads "negocio.nombre" from the business configuration and every other key from app_estado.
/// A null or empty value returns the fallback, so a stored "" acts like a missing key.
/// GuardarVarios writes every pair in one transaction, with Dapper binding Key and Value from each
/// KeyValuePair.
/// </summary>
public sealed class OnlineLocalConfig { private readonly AppServices app; public OnlineLocalConfig(AppServices app){this.app=app;} public string Get(string key,string fallback="") { var value=key=="negocio.nombre"?app.ConfiguracionSrv.ObtenerNegocio().Nombre:app.Configuracion.LeerEstado(key); return string.IsNullOrEmpty(value)?fallback:value; } public bool GetBool(string key)=>Get(key)=="1"; public string NegocioNombre=>Get("negocio.nombre","Mi Lavandería"); public void Guardar(string key,string value)=>app.Configuracion.GuardarEstado(key,value); public void GuardarVarios(Dictionary<string,string> values){using var c=app.Factory.CreateOpenConnection();using var tx=c.BeginTransaction();foreach(var item in values)c.Execute("INSERT OR REPLACE INTO app_estado(clave,valor) VALUES(@Key,@Value)",item,tx);tx.Commit();} public void Recargar(){} }
