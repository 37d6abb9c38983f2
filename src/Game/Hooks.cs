using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using SpellBrigadeElements.Core;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.Rendering;

namespace SpellBrigadeElements.Game
{
    /// <summary>
    /// The game-side patches, each installed on its own: one of them not fitting the game version
    /// turns off the feature it touches (damage effects, shop, spell look...) instead of everything.
    /// <see cref="Has"/> tells a caller whether a given hook is in.
    /// </summary>
    internal static class Hooks
    {
        /// <summary>
        /// DeclaredOnly: the method must be declared on that very type; one it only inherits is not
        /// found, and its patch stays off.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        /// <summary>
        /// One entry per patch key. It is set false before each attempt and true only once Harmony
        /// has patched the method.
        /// </summary>
        static readonly Dictionary<string, bool> Installed = new Dictionary<string, bool>();

        /// <summary>
        /// A key that was never tried, or whose patch failed, reads as false.
        /// </summary>
        public static bool Has(string key) => Installed.TryGetValue(key, out var on) && on;

        private static bool _done;
        /// <summary>
        /// Caps on how many times each case is logged, so a repeating failure doesn't flood the
        /// log.
        /// </summary>
        private static int _infusionsLogged, _hitErrors, _determineFixes, _resetterFixes, _analyticsErrors;

        /// <summary>
        /// The float colours and the hex strings below must stay in step: 0.69*255≈176=B0,
        /// 0.48*255≈122=7A, 0.24*255≈61=3D for Earth; 0.62→9E, 0.75→BF, 0.54→8A for Air.
        /// </summary>
        private static readonly Color EarthColor = new Color(0.69f, 0.48f, 0.24f, 1f);
        private static readonly Color AirColor = new Color(0.62f, 0.75f, 0.54f, 1f);
        private const string EarthHex = "B07A3D";
        private const string AirHex = "9EBF8A";

        public static void InstallAll()
        {
            // Runs once only. A second call does nothing, even when the first one returned early
            // because the config had everything off.
            if (_done) return;
            _done = true;
            if (!ModConfig.AnyEnabled)
            {
                ModLog.Info("Earth and Air are off in the config; nothing patched.");
                return;
            }

            // The finalizer must sit with this prefix: it puts back an element the prefix swapped
            // on the hit itself.
            Patch("effects", typeof(ElementEffectExecutor), nameof(ElementEffectExecutor.Execute),
                new[] { typeof(float), typeof(DamageInfo), typeof(HealthContainer) },
                prefix: nameof(ExecutePrefix), finalizer: nameof(ExecuteFinalizer));
            Patch("air-bonus", typeof(Hitbox), nameof(Hitbox.Hit),
                new[] { typeof(DamageInfo) },
                prefix: nameof(HitPrefix), postfix: nameof(HitPostfix), finalizer: nameof(HitFinalizer));
            Patch("combine", typeof(PlayerStats), nameof(PlayerStats.GetInfusedElement),
                new[] { typeof(ElementType), typeof(ElementType) },
                prefix: nameof(GetInfusedElementPrefix));
            Patch("popup-pools", typeof(DamagePopupFactory), nameof(DamagePopupFactory.CreatePoolsForElement),
                new[] { typeof(ElementType) }, prefix: nameof(CreatePoolsPrefix));
            Patch("popup-dispose", typeof(DamagePopupFactory), nameof(DamagePopupFactory.DisposePoolsForElement),
                new[] { typeof(ElementType) }, prefix: nameof(DisposePoolsPrefix));
            // Priority.First runs this prefix ahead of lower-priority prefixes, so they see the amount
            // left after the shield.
            Patch("stoneskin-shield", typeof(PlayerHealthContainer), nameof(PlayerHealthContainer.RemoveHealthOnOwner),
                new[] { typeof(float), typeof(DamageInfo) }, prefix: nameof(ShieldPrefix),
                prefixPriority: Priority.First);
            Patch("projectile-reset", typeof(TrailAndParticleResetter), nameof(TrailAndParticleResetter.Reset),
                new Type[0], prefix: nameof(ResetterPrefix));
            Patch("random-element", typeof(RandomElementDeterminer), nameof(RandomElementDeterminer.Determine),
                new[] { typeof(SpellType) }, finalizer: nameof(DetermineFinalizer));

            Patch("popup", typeof(DamagePopupFactory), nameof(DamagePopupFactory.CreateEnemyDamagePopup),
                new[] { typeof(ElementType), typeof(bool) },
                prefix: nameof(PopupPrefix), postfix: nameof(PopupPostfix));
            Patch("popup-active", typeof(DamagePopupFactory), nameof(DamagePopupFactory.GetActiveElements),
                new Type[0], postfix: nameof(ActiveElementsPostfix));
            Patch("icon", typeof(ElementIconsResource), nameof(ElementIconsResource.GetIconForElement),
                new[] { typeof(ElementType) },
                prefix: nameof(ThemePrefix), postfix: nameof(BrownSpritePostfix));
            Patch("spell-icon", typeof(SpellIconContainer), nameof(SpellIconContainer.GetIcon),
                new[] { typeof(ElementType) }, prefix: nameof(StandInPrefix));
            Patch("frame", typeof(SpellFrameVisualizer), nameof(SpellFrameVisualizer.Visualize),
                new[] { typeof(ElementType), typeof(Sprite), typeof(int) },
                prefix: nameof(FramePrefix), postfix: nameof(FramePostfix));
            // The two overloads of Visualize are patched under separate keys, so either can be
            // missing without the other.
            Patch("frame-2", typeof(SpellFrameVisualizer), nameof(SpellFrameVisualizer.Visualize),
                new[] { typeof(ElementType), typeof(Sprite) },
                prefix: nameof(FramePrefix), postfix: nameof(FramePostfix));
            Patch("stats-frame", typeof(SpellStatsEntry), nameof(SpellStatsEntry.SetFrame),
                new[] { typeof(Sprite), typeof(ElementType) }, prefix: nameof(StandInPrefix));
            Patch("stat-loc", typeof(SpellStatDetailsPanel), nameof(SpellStatDetailsPanel.GetLocalizationEntryFor),
                new[] { typeof(ElementType) }, prefix: nameof(StatLocPrefix));
            Patch("color", typeof(ThemeResource), nameof(ThemeResource.GetElementColor),
                new[] { typeof(ElementType) },
                prefix: nameof(ThemePrefix), postfix: nameof(ColorPostfix));
            Patch("hex", typeof(ThemeResource), nameof(ThemeResource.GetElementHexadecimal),
                new[] { typeof(ElementType) },
                prefix: nameof(ThemePrefix), postfix: nameof(HexPostfix));
            Patch("prefab", typeof(SpellPrefabContainer), nameof(SpellPrefabContainer.GetPrefab),
                new[] { typeof(ElementType) },
                prefix: nameof(PlainPrefix), postfix: nameof(PrefabPostfix));
            Patch("line-prefab", typeof(ElectricityDistributor), nameof(ElectricityDistributor.GetLinePrefab),
                new[] { typeof(ElementType) }, prefix: nameof(StandInPrefix));
            Patch("strike-fx", typeof(LightningStrikeVisualizer), nameof(LightningStrikeVisualizer.PlayEffect),
                new[] { typeof(ElementType) }, prefix: nameof(StandInPrefix));
            Patch("lightning-fx", typeof(LightningEffectHandler), nameof(LightningEffectHandler.PlayHitEffect),
                new[] { typeof(ElementType) }, prefix: nameof(StandInPrefix));
            Patch("corruption-fx", typeof(CorruptionVisualizer), nameof(CorruptionVisualizer.PlayHitEffect),
                new[] { typeof(ElementType) }, prefix: nameof(StandInPrefixElementType));
            Patch("corruption-factor", typeof(HealthContainer), nameof(HealthContainer.GetCorruptionFactorForElement),
                new[] { typeof(ElementType), typeof(DamageInfo) }, prefix: nameof(StandInPrefixElementType));
            Patch("corruption-behaviour", typeof(HealthContainer), nameof(HealthContainer.GetCorruptionElementBehaviourForElement),
                new[] { typeof(ElementType) }, prefix: nameof(StandInPrefixElementType));
            Patch("popup-config", typeof(DamagePopupConfiguration), nameof(DamagePopupConfiguration.Get),
                new[] { typeof(ElementType) }, prefix: nameof(StandInPrefix));
            Patch("infusion-sound", typeof(StoreCardSoundPlayer), nameof(StoreCardSoundPlayer.PlayInfusionChosenSound),
                new[] { typeof(ElementType) }, prefix: nameof(StandInPrefix));
            Patch("tornado-sound", typeof(TornadoSoundPlayer), nameof(TornadoSoundPlayer.SetElementParameter),
                new[] { typeof(ElementType) }, prefix: nameof(StandInPrefixElementType));
            Patch("tooltip", typeof(StoreCardTooltipsPanel), nameof(StoreCardTooltipsPanel.AddElementTooltip),
                new[] { typeof(ElementType) }, prefix: nameof(SkipForNewPrefix));

            Patch("unlocked", typeof(InfusionInventoryGenerator), nameof(InfusionInventoryGenerator.IsUnlocked),
                new[] { typeof(ElementType) }, prefix: nameof(IsUnlockedPrefix));
            Patch("shop", typeof(InfusionInventoryGenerator), nameof(InfusionInventoryGenerator.GetAllPossibleInfusionItems),
                new[] { typeof(SpellType) }, postfix: nameof(PossibleItemsPostfix));
            Patch("card", typeof(SpellInfusionCard), nameof(SpellInfusionCard.Setup),
                new[] { typeof(StoreItem), typeof(int), typeof(IProvideSpellInformation) },
                prefix: nameof(CardSetupPrefix), postfix: nameof(CardSetupPostfix));
            Patch("card-name", typeof(SpellInfusionCard), nameof(SpellInfusionCard.GetLocalizedElementName),
                new[] { typeof(ElementType) }, prefix: nameof(ElementNamePrefix));
            Patch("store-analytics", typeof(StoreManager), nameof(StoreManager.LogStoreEvent),
                new[] { typeof(Il2CppSystem.Collections.Generic.List<StoreItem>), typeof(StoreItem) },
                finalizer: nameof(AnalyticsFinalizer));

            Patch("pause-element", typeof(SpellStatDetailsPanel), nameof(SpellStatDetailsPanel.SetElement),
                new[] { typeof(ElementType) }, postfix: nameof(PauseElementPostfix));
            Patch("pause-combined", typeof(SpellStatDetailsPanel), nameof(SpellStatDetailsPanel.TranslateCombinedElements),
                new Type[0], postfix: nameof(PauseCombinedPostfix));

            Patch("missing-text", typeof(LocalizedStringDatabase), nameof(LocalizedStringDatabase.ProcessUntranslatedText),
                new[] { typeof(string), typeof(long), typeof(UnityEngine.Localization.Tables.TableReference),
                        typeof(UnityEngine.Localization.Tables.StringTable), typeof(UnityEngine.Localization.Locale) },
                postfix: nameof(MissingTextPostfix));

            // Sorted into on and off only for the summary line; Installed itself is left
            // unchanged.
            var on = new List<string>();
            var off = new List<string>();
            foreach (var kv in Installed) (kv.Value ? on : off).Add(kv.Key);
            ModLog.Info($"Patches: {on.Count} on ({string.Join(", ", on)})"
                + (off.Count > 0 ? $", {off.Count} off ({string.Join(", ", off)})." : "."));
            if (!Has("effects")) ModLog.Warn("Earth and Air hits do nothing special in this game version (the damage hook is off).");
            if (!Has("air-bonus")) ModLog.Warn("Airborne enemies won't take extra damage in this game version (the hit hook is off).");
        }

        /// <summary>
        /// One patch, on its own: if the method isn't in this game version, or Harmony won't touch it,
        /// the feature using it is turned off and the rest go on. An exception from one patch's own
        /// Harmony machinery doesn't reach the rest.
        /// </summary>
        private static void Patch(string key, Type type, string name, Type[] parameters,
            string prefix = null, string postfix = null, string finalizer = null, int prefixPriority = -1)
        {
            // Marked off first, so every early return and every exception below leaves the feature
            // disabled.
            Installed[key] = false;
            var label = type.Name + "." + name;
            try
            {
                // The parameter types must match exactly, or the method counts as missing.
                var original = type.GetMethod(name, Any, null, parameters, null);
                if (original == null) { ModLog.Warn($"Patch '{key}': {label} not found in this game version."); return; }
                // A method CanPatch refuses is left alone, and its feature stays off.
                if (!NativeCode.CanPatch(original, label, out var howNative)) { ModLog.Warn($"Patch '{key}': not patching {label}: {howNative}."); return; }

                // the one Harmony call of this method: a thrown exception here would otherwise turn off the whole mod
                ModLog.Step($"Patch '{key}': {label} ({howNative})");
                // The fourth argument is the transpiler slot, which is never used. The default
                // priority of -1 leaves the prefix at Harmony's normal order.
                Plugin.Harmony.Patch(original,
                    prefix == null ? null : new HarmonyMethod(AccessTools.Method(typeof(Hooks), prefix), prefixPriority),
                    postfix == null ? null : new HarmonyMethod(AccessTools.Method(typeof(Hooks), postfix)),
                    null,
                    finalizer == null ? null : new HarmonyMethod(AccessTools.Method(typeof(Hooks), finalizer)));
                ModLog.Step($"Patch '{key}': ok");
                Installed[key] = true;
            }
            catch (System.Exception ex) { ModLog.Warn($"Patch '{key}': {label} failed: {ex.GetType().Name}: {ex.Message}"); }
        }

        // ------------------------------------------------------------------ combat effects

        private static bool ExecutePrefix(ElementEffectExecutor __instance, float damage, DamageInfo damageInfo,
            HealthContainer targetHealthContainer, out ElementType __state)
        {
            // 0 means no element was swapped on the hit; the finalizer restores only a non-zero
            // state.
            __state = 0;
            try
            {
                // Vanilla elements and a missing DamageInfo run the game's own effect untouched.
                if (damageInfo == null) return true;
                var element = damageInfo.Element;
                if (!Elements.IsNew(element)) return true;

                KitSelfTest.CountHit(element);

                if (Elements.IsEarth(element) && ModConfig.EarthEnabled.Value)
                    EarthBursts.OnEarthHit(damage, damageInfo, targetHealthContainer, element == Elements.EarthDouble);

                if (Elements.IsWind(element) && ModConfig.AirEnabled.Value)
                    AirLift.OnAirHit(damage, damageInfo, targetHealthContainer, element == Elements.WindDouble);

                var partner = Elements.Partner(element);
                // false skips the game's effect for this hit, leaving only the mod's own effects.
                if (partner == 0) return false;   // pairs with nothing: just the own effects above

                // the partner's effect runs on a copy, so the hit the game carries on with keeps its own element
                var echo = damageInfo.ShallowClone();
                if (echo != null)
                {
                    echo.Element = partner;
                    // This call goes through the patched method again, so this prefix sees the
                    // copy with the partner element.
                    __instance.Execute(damage, echo, targetHealthContainer);
                    return false;
                }

                // couldn't copy the hit: swap the element on it and put it back in the finalizer
                __state = element;
                // The game's effect then runs on the real hit with the partner element.
                damageInfo.Element = partner;
                return true;
            }
            catch (System.Exception ex)
            {
                ModLog.ErrorThrottled("execute", ex, Time.unscaledTime, 10f);
                // If the swap already happened, the game still runs and the finalizer restores the
                // element. A throw before the swap skips the game's effect for this hit.
                return __state != 0;
            }
        }

        private static System.Exception ExecuteFinalizer(DamageInfo damageInfo, ElementType __state, System.Exception __exception)
        {
            if (__state != 0 && damageInfo != null)
            {
                try { damageInfo.Element = __state; } catch { }
            }
            // Passing __exception back rethrows it unchanged; null when the game didn't throw.
            return __exception;
        }

        private static void HitPrefix(Hitbox __instance, DamageInfo damageInfo, out float __state)
        {
            // -1 marks "no bonus applied"; the postfix restores only a non-negative state.
            __state = -1f;
            try
            {
                // Enemy hits on the player never get the airborne bonus.
                if (damageInfo == null || __instance == null || damageInfo.IsFromEnemy()) return;
                var target = __instance.HealthContainer;
                // An airborne target is keyed by its health container's native pointer, checked
                // against game time.
                if (target == null || !AirLift.TakesBonus(target.Pointer.ToInt64(), Time.time)) return;
                __state = damageInfo.Damage;
                // For example, if DamageBonus were 0.25, damage 40 becomes 50 for the game's hit;
                // the postfix writes 40 back.
                damageInfo.Damage = __state * (1 + AirLift.DamageBonus);
            }
            catch (System.Exception ex) { ModLog.ErrorThrottled("air-bonus", ex, Time.unscaledTime, 10f); }
        }

        private static void HitPostfix(DamageInfo damageInfo, float __state)
        {
            if (__state < 0f || damageInfo == null) return;
            // The DamageInfo leaves Hit with its unboosted damage.
            try { damageInfo.Damage = __state; } catch { }
        }

        // ------------------------------------------------------------------ infusion

        private static bool GetInfusedElementPrefix(ElementType currentElement, ElementType newElement, ref ElementType __result)
        {
            try
            {
                // Combine gives null when the mod has no rule for this pair.
                var combined = NewElements.Combine((int)currentElement, (int)newElement);
                // while the test hotkeys switch elements, one new element simply replaces another
                if (TestHotkeys.Switching && Elements.IsNew(currentElement) && Elements.IsNew(newElement))
                    combined = (int)newElement;
                // No mod rule: the game combines the elements itself.
                if (combined == null) return true;
                // a pair is made only if combos are on
                if (NewElements.IsPair(combined.Value) && !ModConfig.Combos.Value) return true;

                __result = (ElementType)combined.Value;
                // Only the first ten combinations are logged.
                if (_infusionsLogged++ < 10) ModLog.Info($"Infusion: {Elements.Name(currentElement)} + {Elements.Name(newElement)} = {Elements.Name(__result)}.");
                return false;
            }
            catch (System.Exception ex)
            {
                ModLog.ErrorThrottled("combine", ex, Time.unscaledTime, 10f);
                return true;
            }
        }

        // ------------------------------------------------------------------ look

        private static void StandInPrefix(ref ElementType element)
        {
            // Harmony binds this argument by name, so it fits only methods whose parameter is
            // called element.
            if (Elements.IsNew(element)) element = Elements.StandIn(element);
        }

        // a new element uses its stand-in's pools; if those are there already, nothing more is made
        private static bool CreatePoolsPrefix(DamagePopupFactory __instance, ref ElementType element)
        {
            if (!Elements.IsNew(element)) return true;
            element = Elements.StandIn(element);
            try
            {
                var pools = __instance.elementalPools;
                if (pools != null && pools.ContainsKey(element)) return false;
            }
            catch { }
            return true;
        }

        // never dispose a vanilla element's pools for one of ours
        private static bool DisposePoolsPrefix(ElementType element) => !Elements.IsNew(element);

        // a new element in the set becomes its vanilla stand-in
        private static void ActiveElementsPostfix(ref Il2CppSystem.Collections.Generic.HashSet<ElementType> __result)
        {
            if (__result == null) return;
            try
            {
                var swapped = new Il2CppSystem.Collections.Generic.HashSet<ElementType>();
                var changed = false;
                foreach (var e in __result)
                {
                    var element = e;
                    if (Elements.IsNew(element)) { element = Elements.StandIn(element); changed = true; }
                    swapped.Add(element);
                }
                // The game's own set is replaced only when a new element was actually in it.
                if (changed) __result = swapped;
            }
            catch (System.Exception ex) { ModLog.Warn("Popup pools: " + ex.Message); }
        }

        /// <summary>
        /// If the game's hit code threw, log the first few cases with the element and spell of the hit.
        /// The exception goes on unchanged.
        /// </summary>
        private static System.Exception HitFinalizer(System.Exception __exception, DamageInfo damageInfo)
        {
            // The counter rises on every call with an exception, but only the first five are
            // logged.
            if (__exception != null && _hitErrors++ < 5)
            {
                string spell = "-";
                // Only player spell damage has a Spell; anything else falls back to its IL2CPP
                // type name, and a failure leaves "-".
                try { spell = damageInfo?.TryCast<PlayerSpellDamageInfo>()?.Spell.ToString() ?? damageInfo?.GetIl2CppType().Name ?? "-"; } catch { }
                ModLog.Warn($"Hitbox.Hit threw ({_hitErrors}) on a {Elements.DisplayName(damageInfo?.Element ?? 0)} hit from {spell} " +
                            $"(mod hit: {AirLift.Landing != 0}): {__exception}");
            }
            return __exception;
        }

        /// <summary>
        /// If the game's random element roll threw while the player's spell has one of the new
        /// elements, the spell keeps that element and the exception is swallowed. A vanilla failure
        /// goes on unchanged.
        /// </summary>
        private static System.Exception DetermineFinalizer(System.Exception __exception, RandomElementDeterminer __instance, SpellType spellType, ref ElementType __result)
        {
            // The roll didn't throw: nothing to do.
            if (__exception == null) return null;
            try
            {
                // The element comes from the player's stats, not from the roll that failed.
                var element = __instance.playerStats.GetElement(spellType);
                if (!Elements.IsNew(element)) return __exception;   // vanilla failure: unchanged behaviour

                __result = element;
                if (_determineFixes++ < 3)
                    ModLog.Warn($"Random element roll for {spellType} with {Elements.DisplayName(element)} failed in the game; it keeps {Elements.DisplayName(element)} ({_determineFixes}).");
                // Returning null swallows the exception, and the caller gets __result.
                return null;
            }
            catch { return __exception; }
        }

        // Earth's banked shield absorbs damage on the local player only.
        private static void ShieldPrefix(PlayerHealthContainer __instance, ref float amount)
        {
            try
            {
                // No shield banked, or no damage, leaves the amount as it is.
                if (!ModConfig.EarthEnabled.Value || Stoneskin.Value <= 0f || amount <= 0f) return;
                if (__instance == null || !__instance.IsLocalPlayer()) return;
                // Absorb returns the part of the damage the shield doesn't take.
                amount = Stoneskin.Absorb(amount);
            }
            catch (System.Exception ex) { ModLog.ErrorThrottled("stoneskin-shield", ex, Time.unscaledTime, 10f); }
        }

        /// <summary>
        /// Drops destroyed particle systems from the projectile's list before the game's reset runs.
        /// With the trail or the list missing, resets what is still alive here and skips the game's reset.
        /// </summary>
        private static bool ResetterPrefix(TrailAndParticleResetter __instance)
        {
            try
            {
                var particles = __instance.particleSystems;
                int dropped = 0;
                if (particles != null)
                    for (int i = particles.Count - 1; i >= 0; i--)
                        if (particles[i] == null) { particles.RemoveAt(i); dropped++; }
                var trail = __instance.trailRenderer;
                bool trailOk = trail != null;

                // Nothing was dropped and both parts are present, so the game's own reset runs.
                if (dropped == 0 && trailOk && particles != null) return true;   // untouched: vanilla Reset
                if (_resetterFixes++ < 5)
                    ModLog.Warn($"Projectile reset on '{__instance.gameObject.name}': {(trailOk ? "trail ok" : "trail missing")}, " +
                                $"{(particles == null ? "no particle list" : $"{dropped} dead particle system(s) dropped, {particles.Count} left")} ({_resetterFixes}).");

                // do the same piece by piece, the ones still alive
                if (trailOk && particles != null) return true;
                // Reached only when the trail or the list is missing, so just the parts present
                // are cleared.
                if (trailOk) trail.Clear();
                // Clear(true) clears each particle system together with its child systems.
                if (particles != null) foreach (var ps in particles) ps.Clear(true);
                return false;
            }
            catch (System.Exception) { return true; }   // vanilla runs as before
        }

        // ------------------------------------------------------------------ popup

        /// <summary>
        /// A new element's damage popup is made with its stand-in; the real element is kept for the postfix.
        /// </summary>
        private static void PopupPrefix(ref ElementType element, out ElementType __state)
        {
            // The real element is kept before the swap, so the postfix can still tell pure Air
            // apart.
            __state = element;
            if (Elements.IsNew(element)) element = Elements.StandIn(element);
        }

        // pure Air numbers get their own colour
        private static void PopupPostfix(ElementType __state, IDamagePopup __result)
        {
            try { PopupColours.Apply(__result, Elements.IsPureWind(__state)); }
            catch (System.Exception ex) { ModLog.WarnOnce("popup-colour", "Air damage number colour: " + ex.GetType().Name + ": " + ex.Message); }
        }

        // the same as StandInPrefix, for methods whose parameter is called elementType
        private static void StandInPrefixElementType(ref ElementType elementType)
        {
            if (Elements.IsNew(elementType)) elementType = Elements.StandIn(elementType);
        }

        /// <summary>
        /// The projectile's prefab: a vanilla pair takes its partner's, a new element the default one;
        /// the real element is kept for the postfix.
        /// </summary>
        private static void PlainPrefix(ref ElementType element, out ElementType __state)
        {
            // __state keeps the real element for PrefabPostfix.
            __state = element;
            // Element 0 gets the default prefab.
            if (Elements.IsVanillaPair(element)) element = Elements.Partner(element);
            else if (Elements.IsNew(element)) element = 0;
        }

        // a new element gets a projectile look of its own where it has a palette
        private static void PrefabPostfix(ref GameObject __result, ElementType __state)
        {
            if (__result == null || !Elements.IsNew(__state)) return;
            try
            {
                var palette = ElementLook.PaletteFor(__state);
                // With no palette, the new element keeps the default prefab unchanged.
                if (palette != null) __result = ElementLook.Variant(__result, palette);
            }
            catch (System.Exception ex) { ModLog.Warn("Spell look: " + ex.Message); }
        }

        /// <summary>
        /// Same swap as StandInPrefix, for a parameter called elementName.
        /// </summary>
        private static void StatLocPrefix(ref ElementType elementName)
        {
            if (Elements.IsNew(elementName)) elementName = Elements.StandIn(elementName);
        }

        // a new element is looked up as its stand-in; the state keeps it for the postfix (0 for a vanilla one)
        private static void ThemePrefix(ref ElementType element, out ElementType __state)
        {
            // default is 0, the same marker ExecutePrefix uses for "nothing swapped".
            __state = Elements.IsNew(element) ? element : default;
            if (__state != 0) element = Elements.StandIn(element);
        }

        private static void ColorPostfix(ElementType __state, ref Color __result)
        {
            if (Elements.LooksEarth(__state)) __result = EarthColor;
            else if (Elements.LooksWind(__state)) __result = AirColor;
        }

        private static void BrownSpritePostfix(ElementType __state, ref Sprite __result)
        {
            if (Elements.LooksEarth(__state)) __result = EarthSprites.Brown(__result);
        }

        private static void FramePrefix(SpellFrameVisualizer __instance, ref ElementType element, out ElementType __state)
        {
            // Restore runs first on every call, so a reused frame drops earlier paint before any
            // new paint goes on.
            try { EarthSprites.Restore(__instance); }
            catch (System.Exception ex) { ModLog.Warn("[frame] " + ex.Message); }
            __state = Elements.IsNew(element) ? element : default;
            if (__state != 0) element = Elements.StandIn(element);
        }

        private static void FramePostfix(SpellFrameVisualizer __instance, ElementType __state)
        {
            try
            {
                if (Elements.LooksEarth(__state)) EarthSprites.Paint(__instance);
                else if (Elements.LooksWind(__state))
                    EarthSprites.Paint(__instance, EarthSprites.AirTint, FrameKeywords(Elements.StandIn(__state)), "Air", EarthSprites.AirRim);
            }
            catch (System.Exception ex) { ModLog.Warn("[frame] " + ex.Message); }
        }

        private static string[] FrameKeywords(ElementType standIn)
        {
            // For example, "LightningDouble" becomes "lightning", which gets two more keywords;
            // any other element gives its single stripped name.
            var name = standIn.ToString().Replace("Double", "").ToLowerInvariant();
            return name == "lightning" ? new[] { "lightning", "electric", "thunder" } : new[] { name };
        }

        private static void HexPostfix(ElementType __state, ref string __result)
        {
            // Vanilla elements and vanilla pairs keep the game's hex.
            if (__state == 0 || Elements.IsVanillaPair(__state)) return;
            // Keeps the game's own form: "#xxxxxx" becomes "#9EBF8A" for Air, and a string without
            // '#' stays without.
            bool hash = __result != null && __result.StartsWith("#");
            __result = (hash ? "#" : "") + (Elements.LooksWind(__state) ? AirHex : EarthHex);
        }

        // ------------------------------------------------------------------ shop

        // no element tooltip for a new element
        private static bool SkipForNewPrefix(ElementType element) => !Elements.IsNew(element);

        /// <summary>
        /// If the game's store analytics threw (an enum it doesn't know), let it slide: the infusion
        /// still goes through and nothing is logged; without this the pick is vetoed.
        /// </summary>
        private static System.Exception AnalyticsFinalizer(System.Exception __exception)
        {
            if (__exception != null && _analyticsErrors++ < 3)
                ModLog.Warn($"Shop: the game's shop analytics failed ({__exception.GetType().Name}: {__exception.Message.Split('\n')[0]}); skipped it so the pick goes through.");
            // Always null: every exception from the analytics is swallowed, whatever its type, and
            // only the first three are logged.
            return null;
        }

        private static bool ElementNamePrefix(ElementType element, ref string __result)
        {
            if (!Elements.IsNew(element)) return true;
            __result = Elements.DisplayName(element);
            return false;
        }

        private static bool IsUnlockedPrefix(ElementType element, ref bool __result)
        {
            if (!Elements.IsNew(element)) return true;
            // Any new element that isn't Wind is asked the Earth rule.
            __result = Elements.IsWind(element) ? ShopRules.AirUnlocked() : ShopRules.EarthUnlocked();
            return false;
        }

        // the shop rules add or adjust the new elements' infusion items
        private static void PossibleItemsPostfix(InfusionInventoryGenerator __instance, SpellType spell, ref Il2CppSystem.Collections.Generic.List<StoreItem> __result)
        {
            try { ShopRules.Adjust(__instance, spell, __result); }
            catch (System.Exception ex) { ModLog.ErrorThrottled("shop", ex, Time.unscaledTime, 10f); }
        }

        /// <summary>
        /// Puts the card's localisation back, then swaps a new element on the infusion item for its
        /// stand-in while the game sets the card up; the real element is kept for the postfix.
        /// </summary>
        private static void CardSetupPrefix(SpellInfusionCard __instance, StoreItem item, out ElementType __state)
        {
            // 0 tells the postfix the card had no new element on it.
            __state = 0;
            try
            {
                // Runs before the element check, so a card reused after a new element gets the
                // game's text again.
                ShopRules.RestoreLocalisation(__instance);
                var shopItem = item?.TryCast<SpellInfusionItem>();
                if (shopItem == null || !Elements.IsNew(shopItem.Element)) return;

                __state = shopItem.Element;
                // Written through the backing field, so the game sets the card up for a vanilla
                // element; the postfix writes the real one back the same way.
                shopItem._Element_k__BackingField = Elements.StandIn(shopItem.Element);
            }
            catch (System.Exception ex) { ModLog.ErrorThrottled("card-pre", ex, Time.unscaledTime, 10f); }
        }

        // put the real element back on the item and write the card's text and colours
        private static void CardSetupPostfix(SpellInfusionCard __instance, StoreItem item, ElementType __state)
        {
            try
            {
                var shopItem = item?.TryCast<SpellInfusionItem>();
                // State 0: the prefix found no new element, or it threw before the swap.
                if (__state == 0)
                {
                    // a vanilla single element: the card gets the pair card text
                    if (shopItem != null && NewElements.IsVanillaSingle((int)shopItem.Element))
                        ShopRules.WritePairCardText(__instance, shopItem.Element);
                    return;
                }

                // Must come before the text and colours, which read the real element.
                if (shopItem != null) shopItem._Element_k__BackingField = __state;   // restore the real element
                ShopRules.WriteCardText(__instance, __state);
                // Own try, so a colour failure still leaves the text written.
                try { CardColours(__instance, __state); } catch (System.Exception ex) { ModLog.Warn("Shop card colours: " + ex.Message); }
            }
            catch (System.Exception ex) { ModLog.ErrorThrottled("card-post", ex, Time.unscaledTime, 10f); }
        }

        private static void CardColours(SpellInfusionCard card, ElementType element)
        {
            bool wind = Elements.LooksWind(element);
            if (!wind && !Elements.LooksEarth(element)) return;

            var colour = wind ? AirColor : EarthColor;
            foreach (var img in new[] { card.panelLines, card.panelHighlight, card.panelBottomHighlight })
                if (img != null) img.color = new Color(colour.r, colour.g, colour.b, img.color.a);
            if (card.fusionText != null) card.fusionText.color = new Color(colour.r, colour.g, colour.b, card.fusionText.color.a);

            // the card's own frame
            var frame = card.spellFrameVisualizer;
            if (frame == null) return;
            if (wind) EarthSprites.Paint(frame, EarthSprites.AirTint, FrameKeywords(Elements.StandIn(element)), "Air", EarthSprites.AirRim);
            else EarthSprites.Paint(frame);
        }

        // ------------------------------------------------------------------ pause menu stats

        // the stat panel with a new element: its pair name or display name, then the combined line
        private static void PauseElementPostfix(SpellStatDetailsPanel __instance, ElementType element)
        {
            try
            {
                if (Elements.IsNew(element))
                {
                    var pair = NewElements.PairName((int)element);
                    // A pair shows its pair name; a single or double new element shows its display
                    // name.
                    UiText.Set(__instance.elementName, pair ?? Elements.DisplayName(element));
                    // The combined line is filled right away for the new element too.
                    PauseCombinedPostfix(__instance);
                }
                else UiText.Restore(__instance.elementName);
            }
            catch (System.Exception ex) { ModLog.ErrorThrottled("pause-element", ex, Time.unscaledTime, 10f); }
        }

        // a double or pair names itself in the combined line; a single new element leaves it empty
        private static void PauseCombinedPostfix(SpellStatDetailsPanel __instance)
        {
            try
            {
                var element = __instance.currentElement;
                // Vanilla elements and a panel without a combined line are left to the game.
                if (!Elements.IsNew(element) || __instance.combinedElements == null) return;
                bool hybrid = NewElements.IsDouble((int)element) || NewElements.IsPair((int)element);
                __instance.combinedElements.text = hybrid ? Elements.DisplayName(element) : "";
            }
            catch (System.Exception ex) { ModLog.ErrorThrottled("pause-combined", ex, Time.unscaledTime, 10f); }
        }

        // a key the game has no translation for gets the mod's own text, logged once per key
        private static readonly HashSet<string> SeenMissing = new HashSet<string>();

        private static void MissingTextPostfix(string key, long keyId, ref string __result)
        {
            try
            {
                var fix = MissingText.For(key);
                // null: the mod has no text for this key, and the game's result stands.
                if (fix == null) return;

                __result = fix;
                // A null key is recorded as the empty string, so it too is logged once.
                if (SeenMissing.Add(key ?? ""))
                    ModLog.Info($"Text: no game translation for '{key}', using \"{fix}\".");
            }
            catch (System.Exception ex) { ModLog.ErrorThrottled("missing-text", ex, Time.unscaledTime, 10f); }
        }
    }
}
