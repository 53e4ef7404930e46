namespace DorviNix.Audio
{
    /// <summary>
    /// Stable gameplay audio contract. The raw Unity assets can move around, while scripts keep asking for these cues.
    /// </summary>
    public enum DorviNixAudioCue
    {
        /// <summary>
        /// The catalog maps each value to one field; a new value also needs a case in GetClip or it
        /// stays silent.
        /// </summary>
        SwordSwingAir01,
        SwordSwingAir02,
        SwordHit01,
        SwordHit02,
        Dismemberment,
        DemonDeath,
        BodyPartDrop01,
        BodyPartDrop02,
        BloodBleeding01,
        BloodBleeding02,
        BloodBleeding03,
        HeartBeat,
        BackgroundMusic01,
        BackgroundMusic02,
    }
}
