namespace ElvaTor
{
    public enum CtlType
    {
        /// <summary>
        /// Runs a flat field correction now.
        /// </summary>
        CtlType_ManaulFFC
    }
}
