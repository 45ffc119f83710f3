namespace AndroidImportService
{
    /// <summary>
    /// Rounding modes passed as the third argument of MainMod.ArredondaVal.
    /// </summary>
    public static class AbsModule
    {
        public enum TipoArredondamento
        {
            // Always round: the mode CWelraNor passes as 1 in the same price computation (CWelraNor.LancaLinha.cs).
            SEMPRE_ARRED = 1
        }
    }
}
