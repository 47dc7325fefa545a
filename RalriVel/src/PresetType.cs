/*
 * Lists three preset kinds, numbered from zero: Game, Chat and VoicePrompt.
 */
namespace RalriVel
{
    public enum PresetType
    {
        Game = 0,
        Chat = 1,
        VoicePrompt = 2,
    }
}
