namespace DorviNix.Combat
{
    /// <summary>
    /// Source of a lethal hit.
    /// </summary>
    public enum KillCreditOwner
    {
        /// <summary>
        /// The first member, zero, is the default for an unset owner.
        /// </summary>
        Неизвестно,
        Галахад,
        Враг,
        Окружение,
    }
}
