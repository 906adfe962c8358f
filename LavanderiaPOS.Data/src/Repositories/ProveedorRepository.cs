/*
 * Reads and writes supplier rows in the SQLite proveedores table. Each public method opens its own
 * connection, runs one parameterized command and disposes both when it returns. Rows are turned
 * into Proveedor objects through Map. Crear and Actualizar share Parametros for the editable
 * columns, and each adds its own extra parameter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using LavanderiaPOS.Core.Models;

namespace LavanderiaPOS.Data.Repositories
{
public class ProveedorRepository : BaseRepository, IProveedorRepository
{
    public ProveedorRepository(SqliteConnectionFactory factory):base(factory){}

    /// <summary>
    /// Reads by column name, so the queries can use SELECT *.
    /// </summary>
    static Proveedor Map(IDataRecord r)=>new Proveedor
    {
        Id=GetInt(r,"id"),Nombre=GetString(r,"nombre"),Telefono=GetString(r,"telefono"),Contacto=GetString(r,"contacto"),
        Direccion=GetString(r,"direccion"),Observaciones=GetString(r,"observaciones"),Activo=GetBool(r,"activo"),FechaCreacion=GetDate(r,"fecha_creacion")
    };

    public List<Proveedor> Listar(bool soloActivos=true)
    {
        var lista=new List<Proveedor>();
        using(var conn=Open())using(var cmd=conn.CreateCommand())
        {
            // Results are sorted by name. By default only active suppliers are returned.
            cmd.CommandText="SELECT * FROM proveedores"+(soloActivos?" WHERE activo=1":"")+" ORDER BY nombre";
            // Each row read becomes one supplier, so an empty table gives an empty list rather
            // than null.
            using(var rd=cmd.ExecuteReader())while(rd.Read())lista.Add(Map(rd));
        }
        return lista;
    }

    public Proveedor ObtenerPorId(int id)
    {
        using(var conn=Open())using(var cmd=conn.CreateCommand())
        {
            cmd.CommandText="SELECT * FROM proveedores WHERE id=@id LIMIT 1";
            cmd.Parameters.Add(P("@id",id));
            // Returns null when the id does not exist.
            using(var rd=cmd.ExecuteReader())return rd.Read()?Map(rd):null;
        }
    }

    public int Crear(Proveedor p)
    {
        using(var conn=Open())using(var cmd=conn.CreateCommand())
        {
            // The insert and the last_insert_rowid query run as one batch on the same connection,
            // so the scalar result is the id of the row just inserted.
            cmd.CommandText="INSERT INTO proveedores\n                    (nombre, telefono, contacto, direccion, observaciones, activo, fecha_creacion)\n                    VALUES (@n,@t,@c,@d,@o,@a,@f); SELECT last_insert_rowid();";
            Parametros(cmd,p);
            // An unset creation date is stored as the current local time.
            cmd.Parameters.Add(P("@f",ToDb(p.FechaCreacion==default(DateTime)?DateTime.Now:p.FechaCreacion)));
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }

    public void Actualizar(Proveedor p)
    {
        using(var conn=Open())using(var cmd=conn.CreateCommand())
        {
            // fecha_creacion is never changed by an update.
            cmd.CommandText="UPDATE proveedores SET nombre=@n, telefono=@t, contacto=@c,\n                    direccion=@d, observaciones=@o, activo=@a WHERE id=@id";
            Parametros(cmd,p);
            // An id that matches no row updates nothing and raises no error.
            cmd.Parameters.Add(P("@id",p.Id));
            cmd.ExecuteNonQuery();
        }
    }

    static void Parametros(SQLiteCommand cmd,Proveedor p)
    {
        cmd.Parameters.Add(P("@n",p.Nombre));
        cmd.Parameters.Add(P("@t",p.Telefono));
        cmd.Parameters.Add(P("@c",p.Contacto));
        cmd.Parameters.Add(P("@d",p.Direccion));
        cmd.Parameters.Add(P("@o",p.Observaciones));
        // Active is stored as 1, inactive as 0.
        cmd.Parameters.Add(P("@a",p.Activo?1:0));
    }
}
}
