/*
 * Turns a death's cause into one English log line. Build picks a fixed phrase for each Cause,
 * fills in the enemy, item or teammate name that the DeathContext carries, and puts the player's
 * name in front. The one-shot flag changes only the closing words.
 */
namespace HowTheyDied
{
    /// <summary>
    /// These are the kinds of death the log can tell apart. Unknown is the fallback when nothing
    /// else matched, and Build renders it the same as any value that has no case.
    /// </summary>
    internal enum Cause
    {
        Tentacle,
        Enemy,
        DeathPit,
        TeammateExplosive,
        SelfInflicted,
        Explosion,
        TeammateShot,
        TeammateMelee,
        SelfMelee,
        Melee,
        Hazard,
        ObjectSelf,
        TeammateObject,
        Object,
        GaveUp,
        Imposter,
        LeftBehind,
        SelfDestruct,
        TumbledIntoEnemy,
        Impact,
        Arena,
        Drain,
        Unknown
    }

    // === The text of a log line ===
    internal static class Lines
    {
        /// <summary>
        /// Example: Build("Ann", a context with Cause TeammateMelee, Item "Pan" and Teammate "Ben",
        /// true) gives "Ann was hit with the Pan by Ben, in one hit." Only the fields named in a
        /// cause's phrase are read, and the rest are ignored.
        /// </summary>
        internal static string Build(string playerName, DeathContext context, bool oneShot)
        {
            string line;
            switch (context.Cause)
            {
                case Cause.Tentacle: line = " was dragged off by the tentacle"; break;
                // In C# a null string joins as empty text, so a missing name leaves the line
                // ending in "by " instead of throwing.
                case Cause.Enemy: line = " was killed by " + context.EnemyName; break;
                case Cause.DeathPit: line = " fell into a pit"; break;
                case Cause.TeammateExplosive: line = " was blown up by " + context.Teammate; break;
                case Cause.SelfInflicted: line = " killed themself"; break;
                case Cause.Explosion: line = " was caught in an explosion"; break;
                case Cause.TeammateShot: line = " was shot by " + context.Teammate; break;
                case Cause.TeammateMelee: line = " was hit with the " + context.Item + " by " + context.Teammate; break;
                case Cause.SelfMelee: line = " hit themself with the " + context.Item; break;
                case Cause.Melee: line = " was hit by the " + context.Item; break;
                case Cause.Hazard: line = " was killed by the " + context.Item; break;
                case Cause.ObjectSelf: line = " was crushed by their own " + context.Item; break;
                case Cause.TeammateObject: line = " was crushed by the " + context.Item + " from " + context.Teammate; break;
                case Cause.Object: line = " was crushed by the " + context.Item; break;
                case Cause.GaveUp: line = " gave up"; break;
                case Cause.Imposter: line = " was the imposter"; break;
                case Cause.LeftBehind: line = " was left behind"; break;
                case Cause.SelfDestruct: line = " self-destructed"; break;
                case Cause.TumbledIntoEnemy: line = " tumbled into an enemy"; break;
                case Cause.Impact: line = " tumbled into something too hard"; break;
                case Cause.Arena: line = " lost in the arena"; break;
                case Cause.Drain: line = " was drained dry"; break;
                default: line = " died of unknown causes"; break;
            }
            return playerName + line + (oneShot ? ", in one hit." : ".");
        }
    }
}
