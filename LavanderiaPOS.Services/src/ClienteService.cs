/*
 * Handles customers by delegating search, lookup and balance to the repository. Before create and
 * update it adds one rule, that the name is required, and on create it stamps the creation date.
 */
using System;
using System.Collections.Generic;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Data.Repositories;

namespace LavanderiaPOS.Services
{
    /// <summary>Gestión de clientes del negocio.</summary>
    public class ClienteService
    {
        private readonly IClienteRepository _repo;
        public ClienteService(IClienteRepository repo) { _repo = repo; }

        public List<Cliente> Buscar(string texto, int limite = 50) => _repo.Buscar(texto, limite);
        public Cliente Obtener(int id) => _repo.ObtenerPorId(id);

        public int Crear(Cliente c)
        {
            // Null, empty and whitespace-only names are rejected before any repository call.
            if (string.IsNullOrWhiteSpace(c.Nombre))
                throw new InvalidOperationException("El nombre del cliente es obligatorio.");
            // Any creation date set by the caller is overwritten with the current local time.
            c.FechaCreacion = DateTime.Now;
            return _repo.Crear(c);
        }

        public void Actualizar(Cliente c)
        {
            // Update enforces the same name rule but leaves FechaCreacion as the caller supplied
            // it.
            if (string.IsNullOrWhiteSpace(c.Nombre))
                throw new InvalidOperationException("El nombre del cliente es obligatorio.");
            _repo.Actualizar(c);
        }

        public decimal Saldo(int clienteId) => _repo.SaldoCliente(clienteId);
    }
}
