/*
 * Data shapes for public documents. There is a full document record, a save request that wraps one
 * document with its file name, application and optional student or class id, and a delete request
 * that names a document by id with the same optional ids.
 */
using System;

namespace galnevex.API.Models
{
    public class DocumentoPublico
    {
        public int Id { get; set; }
        public DateTime Data { get; set; }
        public string Entidade { get; set; }
        public string Assunto { get; set; }
        public string NomeFicheiro { get; set; }
        public bool Publicar { get; set; }
        /// <summary>
        /// Nullable, so a document may carry no publication end date at all.
        /// </summary>
        public DateTime? PublicarAte { get; set; }
        public bool DadosPessoais { get; set; }
        public bool DisponibilizarMunicipio { get; set; }

        /// <summary>
        /// The only constructor takes all nine values, so no instance can be built without
        /// supplying each field.
        /// </summary>
        public DocumentoPublico(int id, DateTime data, string entidade, string assunto, string nomeFicheiro, bool publicar, DateTime? publicarAte, bool dadosPessoais, bool disponibilizarMunicipio)
        {
            this.Id = id;
            this.Data = data;
            this.Entidade = entidade;
            this.Assunto = assunto;
            this.NomeFicheiro = nomeFicheiro;
            this.Publicar = publicar;
            this.PublicarAte = publicarAte;
            this.DadosPessoais = dadosPessoais;
            this.DisponibilizarMunicipio = disponibilizarMunicipio;
        }
    }

    public class DocumentoToSave
    {

        public int? idAluno { get; set; }

        public int? idTurma { get; set; }

        public DocumentoPublico Documento { get; set; }

        public InovarMais.Core.Shared.AppItem App { get; set; }

        public string NomeFicheiro { get; set; }
    }

    public class DocumentoToDelete
    {
        public int? idAluno { get; set; }
        public int? idTurma { get; set; }
        public int Id { get; set; }
    }
} 
