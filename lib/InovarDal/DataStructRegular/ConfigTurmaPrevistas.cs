namespace InovarDal.DataStructRegular
{
    /// <summary>A class whose planned lessons may no longer be changed.</summary>
    public class ConfigTurmaPrevistas
    {
        public bool PrevistasBloqueadas { get; set; }
    }
}
