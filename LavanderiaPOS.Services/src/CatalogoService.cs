/*
 * Exposes the catalog of categories and services by passing each query or edit straight to the
 * repository. It adds no validation, defaults or logging of its own, so any rules on these records
 * must come from the repository or the caller.
 */
using System.Collections.Generic;
using LavanderiaPOS.Core.Models;
using LavanderiaPOS.Data.Repositories;

namespace LavanderiaPOS.Services
{
    /// <summary>Mantenimiento del catálogo de servicios y categorías.</summary>
    public class CatalogoService
    {
        private readonly ICatalogoRepository _repo;
        public CatalogoService(ICatalogoRepository repo) { _repo = repo; }

        public List<Categoria> Categorias(bool soloActivas = true) => _repo.ListarCategorias(soloActivas);
        /// <summary>
        /// The second argument is always true here, so callers cannot change it. A null categoriaId
        /// is passed through unchanged.
        /// </summary>
        public List<Servicio> Servicios(int? categoriaId = null) => _repo.ListarServicios(categoriaId, true);
        public Servicio Obtener(int id) => _repo.ObtenerServicio(id);
        public int Crear(Servicio s) => _repo.CrearServicio(s);
        public void Actualizar(Servicio s) => _repo.ActualizarServicio(s);
        public Categoria ObtenerCategoria(int id) => _repo.ObtenerCategoria(id);
        public int CrearCategoria(Categoria c) => _repo.CrearCategoria(c);
        public void ActualizarCategoria(Categoria c) => _repo.ActualizarCategoria(c);
        public Servicio PorCodigoBarras(string codigo) => _repo.ObtenerPorCodigoBarras(codigo);
        /// <summary>
        /// excluirId is passed through unchanged so the caller can name one record for the
        /// repository to leave out of the check.
        /// </summary>
        public bool CodigoBarrasExiste(string codigo, int excluirId) => _repo.CodigoBarrasExiste(codigo, excluirId);
    }
}
