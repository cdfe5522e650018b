/*
 * Shapes for messages tied to a class. Oficio is one message with its recipients.
 * OficiosARecuperar names several messages by string id, along with the class, teacher and app
 * they belong to.
 */
using InovarMais.Core.Shared;
using System;
using System.Collections.Generic;

namespace galnevex.API.Models
{
    public class Oficio
    {
        public AppItem App { get; set; }
        public int IdProfessor { get; set; }
        public int IdTurma { get; set; }
        /// <summary>
        /// The message id is a string, unlike the int ids beside it.
        /// </summary>
        public string IdOficio { get; set; }
        public bool Enviado { get; set; }
        public string Assunto { get; set; }
        public string Mensagem { get; set; }
        public DateTime Data { get; set; }
        public DateTime DataComunicacao { get; set; }
        public bool Arquivado { get; set; }
        /// <summary>
        /// Initialized to an empty list, so a new Oficio starts with no recipients rather than
        /// null.
        /// </summary>
        public List<OficioDestinatario> Destinatarios { get; set; } = new List<OficioDestinatario>();
    }
    public class OficiosARecuperar
    {
        public List<string> Ids { get; set; }
        public int IdTurma { get; set; }
        public int IdProfessor { get; set; }
        public AppItem App { get; set; }
    }
}
