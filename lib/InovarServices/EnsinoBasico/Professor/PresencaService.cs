namespace InovarServices.EnsinoBasico.Professor
{
    /// <summary>Teachers' attendance: their schedules, absences and the summaries they leave.</summary>
    public class PresencaService
    {
    }
}
