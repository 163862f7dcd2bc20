// Stand-in for the engine driver library ScDriver: the engine keys and the voice effect keys.
namespace ScDriver
{
    /// <summary>
    /// Engine keys. The code names are aliases of the product names, so either name selects the
    /// same engine.
    /// </summary>
    public enum EnumScDriver
    {
        VOICEROID,
        VOICEROID2,
        GYNOID_TALK,
        AIVOICE,
        AIVOICE_EDITOR,
        CEVIO,
        CEVIO_AI,
        VOICEVOX,
        VOICEVOX_NEMO,
        COEIROINK_V2,
        COEIROINK_V2_INLINE,
        LMROID,
        SHAREVOX,
        ITAVOICE,
        VOICEPEAK,
        SOFTALK,
        AITALK3,
        AITALK3_KANSAI,
        BOUYOMICHAN,
        SAPI5,
        SAPI5_AMITALK_BETA,
        SAPI5_AITALK,
        SAPI5_CEVIO,
        SAPI5_ZUNDA,

        GTALK001 = VOICEROID,
        GTALK002 = VOICEROID2,
        GTALK004 = CEVIO,
        GAHS0061000001 = AIVOICE,
        GAHS0061000003 = AIVOICE_EDITOR,
        GSOFT098001 = VOICEPEAK,
        GFREE001 = SAPI5,
        GFREE002 = SOFTALK,
        GFREE004 = AITALK3,
        GFREE005 = AITALK3_KANSAI,
        GFREE006 = SAPI5_AMITALK_BETA,
        GFREE008 = VOICEVOX,
        GFREE009 = BOUYOMICHAN,
        GFREE010 = COEIROINK_V2,
        GFREE011 = CEVIO_AI,
        GFREE012 = LMROID,
        GFREE013 = SHAREVOX,
        GFREE014 = ITAVOICE,
        GFREE015 = VOICEVOX_NEMO,
    }

    /// <summary>
    /// Effect keys, as clients send them.
    /// </summary>
    public enum EnumVoiceEffect
    {
        volume,
        speed,
        pitch,
        alpha,
        intonation,
    }
}
