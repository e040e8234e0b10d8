namespace SequenceByRalleLix.Services
{
    public static class LicenseFeatures
    {
        /// <summary>
        /// Hvem må udstede licenskoder: skole-, erhvervs- og Premium-licensen.
        /// </summary>
        public static bool CanGenerateCode(LicenseType type) =>
            type is LicenseType.School or LicenseType.Business or LicenseType.Premium;
    }
}
