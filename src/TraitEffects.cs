/*
 * Turns the persisted trait list and legacy stacks into movement, mouth, damage, sense, feed and
 * pressure modifiers, and reads them fresh on every property access. Rate bonuses add a fixed step
 * per stack on top of 1. Damage, feed value and pressure draw are raised to the stack count, so
 * each stack compounds, and with no stacks each one is 1.
 */
using UnityEngine;

namespace Cinder
{
    public static class TraitEffects
    {
        /// <summary>
        /// Linear scan with exact string equality; duplicate entries are how a trait stacks, so two
        /// "hide" entries count as 2.
        /// </summary>
        public static int Count(string trait)
        {
            var traits = RunPersistence.Data.traits;
            int count = 0;
            for (int i = 0; i < traits.Count; i++)
                if (traits[i] == trait) count++;
            return count;
        }

        public const string Body = "body";
        public const string Jaw = "jaw";
        public const string Hide = "hide";

        const float DiveRatePerBody = 0.3f;
        const float TurnRatePerBody = 0.2f;

        const float MouthRadiusPerJaw = 0.6f;
        const float DamageScalePerHide = 0.7f;

        const float TurnRatePerLegacyBodyTurn = 0.2f;
        const float DamageScalePerLegacyBodyHide = 0.8f;
        const float MouthRadiusPerLegacyJawGape = 0.4f;
        const float SenseRangeScalePerLegacySenseRange = 0.25f;
        const float FeedValueScalePerLegacyJawGullet = 1.15f;
        const float PressureDrawScalePerLegacyWillCalm = 0.7f;

        public static float DiveRateScale
        {
            get { return 1f + DiveRatePerBody * Count(Body); }
        }

        public static float TurnRateScale
        {
            get
            {
                // Body traits and legacy turn stacks add together: one body plus two body.turn
                // stacks gives 1 + 0.2 + 0.4 = 1.6.
                return 1f + TurnRatePerBody * Count(Body)
                    + TurnRatePerLegacyBodyTurn * LegacyTree.Stacks("body.turn");
            }
        }

        public static float MouthRadiusBonus
        {
            get
            {
                // An additive bonus rather than a scale, so it is 0 when nothing is owned: two
                // jaws give 1.2.
                return MouthRadiusPerJaw * Count(Jaw)
                    + MouthRadiusPerLegacyJawGape * LegacyTree.Stacks("jaw.gape");
            }
        }

        public static float DamageScale
        {
            get
            {
                // Two hides and one body.hide stack give 0.7 × 0.7 × 0.8 = 0.392 of the base
                // damage.
                return Mathf.Pow(DamageScalePerHide, Count(Hide))
                    * Mathf.Pow(DamageScalePerLegacyBodyHide, LegacyTree.Stacks("body.hide"));
            }
        }

        public static float SenseRangeScale
        {
            get { return 1f + SenseRangeScalePerLegacySenseRange * LegacyTree.Stacks("sense.range"); }
        }

        // Present once any stack of the legacy is owned.
        public static bool FeelWalkers
        {
            get { return LegacyTree.Stacks("sense.walkers") > 0; }
        }

        public static float FeedValueScale
        {
            // Two gullet stacks give 1.15² = 1.3225 times the feed value.
            get { return Mathf.Pow(FeedValueScalePerLegacyJawGullet, LegacyTree.Stacks("jaw.gullet")); }
        }

        public static int ExtraThrows
        {
            get { return LegacyTree.Stacks("will.throws"); }
        }

        public static float PressureDrawScale
        {
            get { return Mathf.Pow(PressureDrawScalePerLegacyWillCalm, LegacyTree.Stacks("will.calm")); }
        }
    }
}
