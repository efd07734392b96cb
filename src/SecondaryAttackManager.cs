/*
 * Small runtime services that the network and the compatibility layers rest on: the network clock,
 * character authority, the backstab skill gain and the summoner of a summoned creature.
 */
namespace SecondaryAttacks
{
    internal static class SecondaryAttackManager
    {
        internal static double GetNetworkTimeSeconds() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;

        /// <summary>
        /// True when this machine owns the player's network object.
        /// </summary>
        internal static bool HasCharacterAuthority(Player player) =>
            player && player.m_nview && player.m_nview.IsValid() && player.m_nview.IsOwner();
    }

    internal static class BackstabSkillGainSystem
    {
        /// <summary>
        /// Path of Valheiman can switch the game's own skills off, and then nothing is raised.
        /// </summary>
        internal static void GrantLocal(Player player)
        {
            if (player && !PathOfValheimanCompat.FreezesSkills)
            {
                player.RaiseSkill(Skills.SkillType.Sneak);
            }
        }
    }

    internal static class SubSummonSystem
    {
        /// <summary>
        /// ZDO key holding the player id of the summoner.
        /// </summary>
        internal const string SummonerKey = "SecondaryAttacks.Summoner";

        internal static bool TryResolveSummoner(Character character, out Player summoner)
        {
            ZNetView view = character ? character.m_nview : null;
            long id = view && view.IsValid() ? view.GetZDO().GetLong(SummonerKey) : 0L;
            summoner = id != 0L ? Player.GetPlayer(id) : null;
            return summoner;
        }
    }
}
