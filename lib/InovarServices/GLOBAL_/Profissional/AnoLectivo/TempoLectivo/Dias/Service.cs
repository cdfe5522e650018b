using InovarMais.Core.Shared;

namespace InovarServices.GLOBAL_.Profissional.AnoLectivo.TempoLectivo.Dias
{
    /// <summary>The school days of a year in the professional courses' calendar.</summary>
    public class Service : EnsinoBasico.AnoLectivo.TempoLectivo.Dias.Service
    {
        public Service(int anoLetivo) : base(anoLetivo, AppItem.Profissional)
        {
        }
    }
}
