// Namespaces that the project imports with `using` but whose members it does not call.
namespace InovarDal.GLOBAL_ { }
namespace InovarMais.Reporting.EnsinoBasico { }
namespace ESBDal { }
namespace InovarDal.Model.ESB { }
namespace InovarDal.DataAcessFactorys { }
namespace InovarDal.DataStructBase { }
namespace InovarDal.DataStructRegular { }
namespace InovarDal.DAL { }
namespace InovarMais.Core.Exceptions { }
namespace InovarMais.Core.Persistence.Repository { }
namespace InovarMais.Core.Interfaces { }
namespace InovarMais.Core.Shared.Classes.Communications { }
namespace InovarMais.Core.Shared.Classes.Utilities { }
namespace MembershipRolesProfiles.Service { }
namespace MembershipRolesProfiles.Models.Membership { }
namespace galnevex.Services.Managers { }
namespace galnevex.Services.Integrations.Moodle { }

namespace InovarMais.Core
{
    /// <summary>Shared constants of the applications (none is read here).</summary>
    public static class Globals
    {
    }
}
namespace InovarDal.DALPRM { }
namespace InovarServices.EnsinoBasico.Escola { }
namespace InovarDal.DALDTOs { }
namespace InovarProfissionalDAL.DALDTOs { }
namespace InovarServices.DTOs { }
namespace InovarServices.EnsinoBasico.Configuracao { }
namespace InovarServices.EnsinoBasico.Impressao { }
namespace InovarServices.GLOBAL_.Sumarios { }
namespace InovarServices.DALDTOs.Professores { }
namespace InovarServices.EnsinoBasico.DTOs { }
namespace InovarDal.Utils { }
namespace InovarServices.EducacaoFormacaoAdultos { }

namespace InovarServices.Constants
{
    /// <summary>Shared constants of the applications (none is read here).</summary>
    public static class AplicationConstants
    {
    }
}
namespace InovarMais.Core.Extensions.Dates { }
namespace InovarMais.Reporting.Constants { }
namespace galnevex.Services.Responses.Extensions { }
namespace InovarDal.DALMATRICULAS { }
namespace galnevex.Services.AtividadesExtra.Enums { }
namespace galnevex.Services.Candidaturas.Entities { }
namespace SchoolLlmLib { }
namespace InovarServices.ServicesInovarAlunos.DataRelated { }
