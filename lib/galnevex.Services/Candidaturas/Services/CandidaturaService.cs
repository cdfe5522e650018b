using Dapper;
using galnevex.Services.Responses;
using InovarDal;
using InovarServices.DALDTOs;
using System.Linq;

namespace galnevex.Services.Candidaturas.Services
{
    public static class CandidaturaService
    {
        /// <summary>The student with that tax number; an error when there is none.</summary>
        public static Result<DTOAlunoIdentSimples> GetAlunoComNIF(string nif)
        {
            if (string.IsNullOrWhiteSpace(nif))
            {
                return Result<DTOAlunoIdentSimples>.FromError("NIF inválido.");
            }

            using (var db = Connections.Open("InovarGlobal"))
            {
                var aluno = db.Query<DTOAlunoIdentSimples>("SELECT Pk_Aluno AS PK_Aluno, Processo, Nome, NIF FROM Aluno WHERE NIF = @nif",
                    new { nif = nif.Trim() }).FirstOrDefault();
                return aluno == null ? Result<DTOAlunoIdentSimples>.FromError("Aluno não encontrado.") : Result<DTOAlunoIdentSimples>.FromOk(aluno);
            }
        }
    }
}
