/*
 * Builds two objects whose presence depends on settings: a lantern whose banner a SeasonalObject
 * shows only for seasonal content tied to the year-round event, and a bandage cache that a
 * DifficultyObjectModifier keeps only on difficulties where the health pickup quantity is Medium
 * or High.
 */
using System;
using System.Reflection;
using Elnevel.Seasonal;
using UnityEngine;
using static Elnevel.Host.Build;

namespace Elnevel.Host
{
    /// <summary>Seasonal content and per-object difficulty modifiers in the level: x 0..3, z 9..12.</summary>
    internal static partial class Scenes
    {
        /// <summary>The founding-year banner: shown only while seasonal content is on and the calendar's event runs.</summary>
        public const string SeasonalBanner = "Founding Banner";
        /// <summary>A cache of spare bandages, in the level only where the difficulty gives health pickups generously.</summary>
        public const string BandageCache = "Bandage Cache";

        private static void BuildSeasonalAndDifficulty()
        {
            GameObject lantern = Go("Founding Lantern", null, new Vector3(1f, 0f, 10f));
            GameObject banner = Go(SeasonalBanner, lantern.transform, new Vector3(0f, 2f, 0f));
            banner.AddComponent<MeshRenderer>();
            // TargetObject is a nonpublic nested type, so it is found by reflection and made with
            // the overload of Activator.CreateInstance that allows a nonpublic constructor.
            Type targetType = typeof(SeasonalObject).GetNestedType("TargetObject", BindingFlags.NonPublic);
            object target = Activator.CreateInstance(targetType, true);
            Defaults(target);
            Set(target, "gameObject", banner);
            Set(target, "enableFlags", SeasonalObject.TargetObjectEnableFlags.Seasonal);
            // The targetObjects field takes an array of that nested type itself, so the array is
            // built with Array.CreateInstance rather than as an object array.
            var targets = Array.CreateInstance(targetType, 1);
            targets.SetValue(target, 0);
            var modifier = new SeasonalModifier();
            Defaults(modifier);
            Set(modifier, "seasonalEventId", Assets.YearRoundEvent);
            Add<SeasonalObject>(lantern, ("targetObjects", targets), ("applyOnStart", true), ("modifiers", new[] { modifier }));

            GameObject cache = Go(BandageCache, null, new Vector3(2f, 0f, 11f));
            cache.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.3f, 0.4f);
            var present = new DifficultyModifier();
            Defaults(present);
            Set(present, "modifierType", DifficultyModifierTypes.Active);
            Set(present, "keyType", DifficultyPropKeyTypes.Resources);
            Set(present, "targetType", (int)DifficultyResourceTargets.Health);
            // With the target flags on, a difficulty whose health quantity is Low matches neither
            // Medium nor High, so the cache is left out there.
            Set(present, "alwaysApply", true);
            Set(present, "useTargetFlags", true);
            Set(present, "quantityTargetFlags", DifficultyQuantityPropFlags.Medium | DifficultyQuantityPropFlags.High);
            Add<DifficultyObjectModifier>(cache, ("modifiers", new[] { present }));
        }
    }
}
