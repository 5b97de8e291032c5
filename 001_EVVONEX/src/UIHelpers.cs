/*
 * Builds display helpers for cards, units and buildings: comparer tables for sorting card
 * prototypes and owned card instances, stat rows that compare a card with its upgrade, screen and
 * canvas coordinate conversions, time and date text, handlers that turn a user-info server
 * response into a dialog, and typed reads from loosely typed dictionaries. The property getters
 * build the comparer tables lazily on first read and cache them in static fields. Each stat method
 * first refreshes the emulated battle sim held by Anvil.UxManager, then reads or spawns objects in
 * it, collects StatData rows and hands them to SetupContainer, which reuses, creates or hides
 * children under a container. The button colour properties work only after Awake has stored the
 * scene instance in sInstance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using EVVONEX.Anvil;
using EVVONEX.Core;
using EVVONEX.Core.Localization;
using EVVONEX.Core.Math;
using EVVONEX.PELMEVEL.RTS;
using EVVONEX.PELMEVEL.RTS.ProtoData;
using EVVONEX.Server;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Derives from MonoBehaviour only so the two ColorBlock fields can be edited in the inspector and
/// reached through sInstance; every other member is static and needs no instance.
/// </summary>
public class UIHelpers : MonoBehaviour
{
    /// <summary>
    /// Keys into the comparer tables. The instance tables hold only Default, Star and Level, and
    /// the prototype table holds only Default, Building, Unit and Spell, so indexing a table with
    /// any other key throws KeyNotFoundException.
    /// </summary>
    public enum Sort { Default, Mana, Star, Level, Building, Unit, Spell };
    /// <summary>
    /// Passed to SetupSortFunctions to choose which static field receives the freshly built table;
    /// All and Buildings are the values the property getters pass.
    /// </summary>
    public enum SortMode { All, Buildings, Battle, Categories };

    /// <summary>
    /// Inspector-set colours handed out by ActiveButtonColors once this component has run Awake.
    /// </summary>
    [Header("Active Button Colors")]
    public ColorBlock ActiveButtonColorsInternal;
    [Header("Disabled Button Colors")]
    public ColorBlock InactiveButtonColorsInternal;

    /// <summary>
    /// Set in Awake, so the last instance to awaken wins; it stays null until then, and both colour
    /// getters check for that.
    /// </summary>
    private static UIHelpers sInstance;

    /// <summary>
    /// Comparer contract: a negative result puts x before y, a positive one puts x after y, and
    /// zero means no order, matching Comparison&lt;T&gt;.
    /// </summary>
    public delegate int SortFunctionDef(RTSCardInstanceData x, RTSCardInstanceData y);
    /// <summary>
    /// Null until the first read of SortFunctions or an explicit SetupSortFunctions(SortMode.All)
    /// call.
    /// </summary>
    static Dictionary<Sort, SortFunctionDef> mSortFunctions;
    /// <summary>
    /// Filled by SetupSortFunctions(SortMode.Buildings); it holds the same comparers as
    /// mSortFunctions but is a separate dictionary.
    /// </summary>
    static Dictionary<Sort, SortFunctionDef> mSortFunctionsBuildings;

    /// <summary>
    /// Same contract as SortFunctionDef, but works on ProtoCard so cards the player does not own
    /// can be sorted too.
    /// </summary>
    public delegate int SortFunctionCardCategoriesDef(ProtoCard x, ProtoCard y);
    /// <summary>
    /// Null until SortFunctionsCategories is read or SetupSortFunctionsProtoCards runs.
    /// </summary>
    static Dictionary<Sort, SortFunctionCardCategoriesDef> mSortFunctionCategories;

    void Awake()
    {
        // Publishes this component for the static colour getters; a second instance replaces the
        // first.
        sInstance = this;
    }

    /// <summary>
    /// Maps lower-case colour names to Unity colours. The switch is case-sensitive, so "Red" is
    /// unknown, and "grey" and "gray" both give grey. Unknown names and null reach the final return
    /// and give Color.clear, which is fully transparent, rather than throwing.
    /// </summary>
    public static Color ToColor(string color)
    {
        switch (color)
        {
            case "magenta":
                return Color.magenta;
            case "yellow":
                return Color.yellow;
            case "green":
                return Color.green;
            case "red":
                return Color.red;
            case "blue":
                return Color.blue;
            case "black":
                return Color.black;
            case "white":
                return Color.white;
            case "grey":
            case "gray":
                return Color.gray;
            case "cyan":
                return Color.cyan;
        }
        return Color.clear;
    }

    /// <summary>
    /// Builds the instance comparer table on first read; later reads return the cached dictionary
    /// without rebuilding.
    /// </summary>
    public static Dictionary<Sort, SortFunctionDef> SortFunctions
    {
        get
        {
            if (mSortFunctions == null)
            {
                SetupSortFunctions(SortMode.All);
            }
            return mSortFunctions;
        }
    }

    /// <summary>
    /// Lazily builds its own copy of the instance comparers; SetupSortFunctions(SortMode.Buildings)
    /// fills this field and leaves mSortFunctions alone.
    /// </summary>
    public static Dictionary<Sort, SortFunctionDef> SortFunctionsBuildings
    {
        get
        {
            if (mSortFunctionsBuildings == null)
            {
                SetupSortFunctions(SortMode.Buildings);
            }
            return mSortFunctionsBuildings;
        }
    }

    /// <summary>
    /// Lazily builds the prototype comparer table used when sorting card prototypes rather than
    /// owned instances.
    /// </summary>
    public static Dictionary<Sort, SortFunctionCardCategoriesDef> SortFunctionsCategories
    {
        get
        {
            if (mSortFunctionCategories == null)
            {
                SetupSortFunctionsProtoCards();
            }
            return mSortFunctionCategories;
        }
    }

    /// <summary>
    /// Builds four ProtoCard comparers, Default, Building, Unit and Spell, into a new dictionary
    /// and replaces the cached table with it, so calling it again discards the previous table.
    /// </summary>
    public static void SetupSortFunctionsProtoCards()
    {
        var sortFunctions = new Dictionary<Sort, SortFunctionCardCategoriesDef>();

        // Default order: owned cards first, then cards without TAG_UIConfirmPurchase are ranked by
        // spell, disposable and god rules, while tagged cards sort among themselves by Id.
        sortFunctions.Add(Sort.Default, (a, b) =>
        {
            // The owned check runs before any tag check. A card the player holds, directly or
            // through a promoted version, sorts ahead of one that CardManager has no instance for;
            // if both or neither are owned, the tag rules below decide.
            var instanceA = Anvil.BuilderSim.CardManager.GetFirstInstanceofProtoIDOrPromotedVersions(a.Id);
            var instanceB = Anvil.BuilderSim.CardManager.GetFirstInstanceofProtoIDOrPromotedVersions(b.Id);

            if (instanceA != null && instanceB == null) return -1;
            if (instanceB != null && instanceA == null) return 1;

            // When both cards carry TAG_UIConfirmPurchase, only the prototype Id orders them,
            // ascending.
            if (a.TagBits[ProtoCard.TAG_UIConfirmPurchase] && b.TagBits[ProtoCard.TAG_UIConfirmPurchase])
            {
                return a.Id.CompareTo(b.Id);
            }

            if (!a.TagBits[ProtoCard.TAG_UIConfirmPurchase] && !b.TagBits[ProtoCard.TAG_UIConfirmPurchase])
            {
                // 1.CompareTo(-1) is 1 and (-1).CompareTo(1) is -1, so these returns mean "a after
                // b" and "a before b". Here non-spells come before spells, then non-disposable
                // cards before disposable ones.
                if (a.TagBits[ProtoCard.TAG_Spell] && !b.TagBits[ProtoCard.TAG_Spell])	return 1.CompareTo(-1);
                if (!a.TagBits[ProtoCard.TAG_Spell] && b.TagBits[ProtoCard.TAG_Spell])	return (-1).CompareTo(1);
                if (a.IsDisposable && !b.IsDisposable)	return 1.CompareTo(-1);
                if (!a.IsDisposable && b.IsDisposable)	return (-1).CompareTo(1);

                // A pinned god card comes before an unpinned card exclusive to the same god.
                // Example: both exclusive to the same god, a pinned and b not, so the result is -1
                // and a comes first.
                if (a.IsPinnedGodCard && !b.IsPinnedGodCard && b.IsGodExclusive && a.GodExclusiveTo.Equals(b.GodExclusiveTo))	return (-1).CompareTo(1);
                if (b.IsPinnedGodCard && !a.IsPinnedGodCard && a.IsGodExclusive && a.GodExclusiveTo.Equals(b.GodExclusiveTo))  return 1.CompareTo(-1);

                // Cards open to every god come before god-exclusive ones; when both are exclusive
                // to different gods, GodExclusiveTo's own comparison groups them, and within one
                // god the Id decides.
                if (a.IsGodExclusive && !b.IsGodExclusive) return 1.CompareTo(-1);
                if (!a.IsGodExclusive && b.IsGodExclusive) return (-1).CompareTo(1);

                if (!a.GodExclusiveTo.Equals(b.GodExclusiveTo)) return a.GodExclusiveTo.CompareTo(b.GodExclusiveTo);

                return a.Id.CompareTo(b.Id);
            }
            else if (a.TagBits[ProtoCard.TAG_UIConfirmPurchase] || b.TagBits[ProtoCard.TAG_UIConfirmPurchase])
            {
                // Only get here  if one of them has the bit set specifically
                if (a.TagBits[ProtoCard.TAG_Spell] && !b.TagBits[ProtoCard.TAG_Spell])	return 1.CompareTo(-1);
                if (!a.TagBits[ProtoCard.TAG_Spell] && b.TagBits[ProtoCard.TAG_Spell])	return (-1).CompareTo(1);
                if (a.IsDisposable && !b.IsDisposable)	return 1.CompareTo(-1);
                if (!a.IsDisposable && b.IsDisposable)	return (-1).CompareTo(1);
                // In the mixed case, the spell and disposable rules still come first; if they do
                // not decide, the card carrying TAG_UIConfirmPurchase sorts after the other.
                if (a.TagBits[ProtoCard.TAG_UIConfirmPurchase]) return 1.CompareTo(-1);
            }
            // Reached only when exactly one card is tagged, the spell and disposable rules did not
            // decide and b is the tagged card, so a comes first.
            return (-1).CompareTo(1);
        });
        // Building-tab order. Unlike Default, it ignores ownership, spells and disposables, and a
        // tagged card sorts before an untagged one.
        sortFunctions.Add(Sort.Building, (a, b) =>
        {
            if (a.TagBits[ProtoCard.TAG_UIConfirmPurchase] && b.TagBits[ProtoCard.TAG_UIConfirmPurchase])
            {
                return a.Id.CompareTo(b.Id);
            }

            if (!a.TagBits[ProtoCard.TAG_UIConfirmPurchase] && !b.TagBits[ProtoCard.TAG_UIConfirmPurchase])
            {
                // The same pinned-god, god-exclusive and GodExclusiveTo rules as Default decide
                // between two untagged cards.
                if (a.IsPinnedGodCard && !b.IsPinnedGodCard && b.IsGodExclusive && a.GodExclusiveTo.Equals(b.GodExclusiveTo))	return (-1).CompareTo(1);
                if (b.IsPinnedGodCard && !a.IsPinnedGodCard && a.IsGodExclusive && a.GodExclusiveTo.Equals(b.GodExclusiveTo))  return 1.CompareTo(-1);

                if (a.IsGodExclusive && !b.IsGodExclusive) return 1.CompareTo(-1);
                if (!a.IsGodExclusive && b.IsGodExclusive) return (-1).CompareTo(1);

                if (!a.GodExclusiveTo.Equals(b.GodExclusiveTo)) return a.GodExclusiveTo.CompareTo(b.GodExclusiveTo);

                // Two cards with equal Ids compare as 0 here.
                if (a.Id.Equals(b.Id)) return a.Id.CompareTo(b.Id);
            }

            // Reached when exactly one card is tagged, or when neither is and the checks above
            // have not returned; a tagged a gives -1, otherwise the result is 1.
            if (a.TagBits[ProtoCard.TAG_UIConfirmPurchase]) return (-1).CompareTo(1);
            return 1.CompareTo(-1);

        });
        // Unit-tab order: untagged cards are split by bit 1 of TagBits, cards with bit 1 come
        // first, and tagged cards go last.
        sortFunctions.Add(Sort.Unit, (a, b) =>
        {
            if (a.TagBits[ProtoCard.TAG_UIConfirmPurchase] && b.TagBits[ProtoCard.TAG_UIConfirmPurchase])
            {
                return a.Id.CompareTo(b.Id);
            }

            if (!a.TagBits[ProtoCard.TAG_UIConfirmPurchase] && !b.TagBits[ProtoCard.TAG_UIConfirmPurchase])
            {
                // Both units or both spells
                if ((a.TagBits[1] && b.TagBits[1]) || (!a.TagBits[1] && !b.TagBits[1]))
                {
                    // Within the same bit-1 group, the pinned-god, exclusivity and GodExclusiveTo
                    // rules apply in the same order as in Default.
                    if (a.IsPinnedGodCard && !b.IsPinnedGodCard && b.IsGodExclusive && a.GodExclusiveTo.Equals(b.GodExclusiveTo))	return (-1).CompareTo(1);
                    if (b.IsPinnedGodCard && !a.IsPinnedGodCard && a.IsGodExclusive && a.GodExclusiveTo.Equals(b.GodExclusiveTo))  return 1.CompareTo(-1);

                    if (a.IsGodExclusive && !b.IsGodExclusive) return 1.CompareTo(-1);
                    if (!a.IsGodExclusive && b.IsGodExclusive) return (-1).CompareTo(1);

                    if (!a.GodExclusiveTo.Equals(b.GodExclusiveTo)) return a.GodExclusiveTo.CompareTo(b.GodExclusiveTo);

                    // Equal Ids compare as 0 here.
                    if (a.Id.Equals(b.Id)) return a.Id.CompareTo(b.Id);
                }
                else
                {
                    // Units brought to the top
                   if (a.TagBits[1]) return (-1).CompareTo(1);
                    // Here a lacks bit 1 and b has it, so a sorts after b.
                    return 1.CompareTo(-1);
                }
            }

            // Reached when exactly one card is tagged; the tagged card sorts after the untagged
            // one.
            if (a.TagBits[ProtoCard.TAG_UIConfirmPurchase]) return 1.CompareTo(-1);
            return (-1).CompareTo(1);
        });
        // Spell-tab order mirrors the Unit comparer, but the card with bit 1 goes after the one
        // without it, and the Id is the last tie-breaker within a group.
        sortFunctions.Add(Sort.Spell, (a, b) =>
        {
            if (a.TagBits[ProtoCard.TAG_UIConfirmPurchase] && b.TagBits[ProtoCard.TAG_UIConfirmPurchase])
            {
                return a.Id.CompareTo(b.Id);
            }

            if (!a.TagBits[ProtoCard.TAG_UIConfirmPurchase] && !b.TagBits[ProtoCard.TAG_UIConfirmPurchase])
            {
                if ((a.TagBits[1] && b.TagBits[1]) || (!a.TagBits[1] && !b.TagBits[1]))
                {
                    if (a.IsPinnedGodCard && !b.IsPinnedGodCard && b.IsGodExclusive && a.GodExclusiveTo.Equals(b.GodExclusiveTo))	return (-1).CompareTo(1);
                    if (b.IsPinnedGodCard && !a.IsPinnedGodCard && a.IsGodExclusive && a.GodExclusiveTo.Equals(b.GodExclusiveTo))  return 1.CompareTo(-1);

                    if (a.IsGodExclusive && !b.IsGodExclusive) return 1.CompareTo(-1);
                    if (!a.IsGodExclusive && b.IsGodExclusive) return (-1).CompareTo(1);

                    if (!a.GodExclusiveTo.Equals(b.GodExclusiveTo)) return a.GodExclusiveTo.CompareTo(b.GodExclusiveTo);

                    // Ascending Id as the final tie-breaker inside one bit-1 group.
                    return a.Id.CompareTo(b.Id);
                }
                else // One or the other is a spell - put the spell at the top
                {
                    // a has bit 1 and b does not, so a goes after b; the reverse case returns -1
                    // and puts a first.
                    if (a.TagBits[1]) return 1.CompareTo(-1);
                    return (-1).CompareTo(1);
                }
            }

            // With exactly one card tagged, the tagged card sorts after the untagged one, as in
            // the Unit comparer.
            if (a.TagBits[ProtoCard.TAG_UIConfirmPurchase]) return 1.CompareTo(-1);
            return (-1).CompareTo(1);
        });

        // Callers that already hold the previous dictionary keep using it; only later reads of
        // SortFunctionsCategories see the new table.
        mSortFunctionCategories = sortFunctions;
    }

    /// <summary>
    /// Builds the Default, Star and Level comparers for RTSCardInstanceData. The table is the same
    /// for every mode; mode only decides which static field stores it.
    /// </summary>
    public static void SetupSortFunctions(SortMode mode)
    {
        Dictionary<Sort, SortFunctionDef> sortFunctions = new Dictionary<Sort, SortFunctionDef>();

        // Default order for owned instances: tagged cards rank by associated instance, prototype,
        // stars and sublevel, while untagged cards rank by battle-deck membership, then deck
        // position, then the same tie-breakers as the prototype Default comparer.
        sortFunctions.Add(Sort.Default, delegate(RTSCardInstanceData a, RTSCardInstanceData b)
        {
            if (a.Proto.TagBits[ProtoCard.TAG_UIConfirmPurchase] && b.Proto.TagBits[ProtoCard.TAG_UIConfirmPurchase])
            {
                // Among tagged cards, an instance whose mAssociatedInstanceId is not -1 comes
                // before one where it is -1.
                if (a.mAssociatedInstanceId != -1 && b.mAssociatedInstanceId == -1)
                {
                    return (-1).CompareTo(1);
                }
                if (b.mAssociatedInstanceId != -1 && a.mAssociatedInstanceId == -1)
                {
                    return 1.CompareTo(-1);
                }
                // Copies of the same prototype rank by Stars, highest first, then by sublevel,
                // highest first. Example: a has 3 stars and b has 2, so b.Stars.CompareTo(a.Stars)
                // is 2.CompareTo(3), which is -1, and a comes first.
                if (a.Proto.Id.Equals(b.Proto.Id))
                {
                    if (a.Stars == b.Stars)
                        return b.GetSublevel().CompareTo(a.GetSublevel());
                    return b.Stars.CompareTo(a.Stars);
                }
                // Different prototypes order by ascending prototype Id.
                return a.Proto.Id.CompareTo(b.Proto.Id);
            }

            if (!a.Proto.TagBits[ProtoCard.TAG_UIConfirmPurchase] && !b.Proto.TagBits[ProtoCard.TAG_UIConfirmPurchase])
            {
                // Prioritize cards in the battle deck
                if (Anvil.BuilderSim.Army.BattleDeck.Contains(a.mInventoryIdx) && !Anvil.BuilderSim.Army.BattleDeck.Contains(b.mInventoryIdx))
                {
                    return (-1).CompareTo(1);
                }

                // The mirror case: b is in the battle deck and a is not, so a sorts after b.
                if (Anvil.BuilderSim.Army.BattleDeck.Contains(b.mInventoryIdx) && !Anvil.BuilderSim.Army.BattleDeck.Contains(a.mInventoryIdx))
                {
                    return 1.CompareTo(-1);
                }

                // When both instances are in the battle deck, their deck positions decide.
                // Example: a sits at deck index 0 and b at index 3, so 0.CompareTo(3) is -1 and a
                // comes first. Instances are matched to the deck through mInventoryIdx.
                if (Anvil.BuilderSim.Army.BattleDeck.Contains(a.mInventoryIdx) && Anvil.BuilderSim.Army.BattleDeck.Contains(b.mInventoryIdx))
                {
                    return Anvil.BuilderSim.Army.BattleDeck.IndexOf(a.mInventoryIdx).CompareTo(Anvil.BuilderSim.Army.BattleDeck.IndexOf(b.mInventoryIdx));
                }

                // Cards outside the deck fall through to the spell, disposable and god rules of
                // the prototype Default comparer.
                if (a.Proto.TagBits[ProtoCard.TAG_Spell] && !b.Proto.TagBits[ProtoCard.TAG_Spell])	return 1.CompareTo(-1);
                if (!a.Proto.TagBits[ProtoCard.TAG_Spell] && b.Proto.TagBits[ProtoCard.TAG_Spell])	return (-1).CompareTo(1);
                if (a.Proto.IsDisposable && !b.Proto.IsDisposable)	return 1.CompareTo(-1);
                if (!a.Proto.IsDisposable && b.Proto.IsDisposable)	return (-1).CompareTo(1);

                if (a.Proto.IsPinnedGodCard && !b.Proto.IsPinnedGodCard && b.Proto.IsGodExclusive && a.Proto.GodExclusiveTo.Equals(b.Proto.GodExclusiveTo))	return (-1).CompareTo(1);
                if (b.Proto.IsPinnedGodCard && !a.Proto.IsPinnedGodCard && a.Proto.IsGodExclusive && a.Proto.GodExclusiveTo.Equals(b.Proto.GodExclusiveTo))  return 1.CompareTo(-1);

                if (a.Proto.IsGodExclusive && !b.Proto.IsGodExclusive) return 1.CompareTo(-1);
                if (!a.Proto.IsGodExclusive && b.Proto.IsGodExclusive) return (-1).CompareTo(1);

                if (!a.Proto.GodExclusiveTo.Equals(b.Proto.GodExclusiveTo)) return a.Proto.GodExclusiveTo.CompareTo(b.Proto.GodExclusiveTo);

                // Two copies of one prototype rank by stars, then sublevel, both highest first;
                // otherwise ascending prototype Id decides.
                if (a.Proto.Id.Equals(b.Proto.Id))
                {
                    if (a.Stars == b.Stars)
                        return b.GetSublevel().CompareTo(a.GetSublevel());
                    return b.Stars.CompareTo(a.Stars);
                }
                return a.Proto.Id.CompareTo(b.Proto.Id);
            }
            else if (a.Proto.TagBits[ProtoCard.TAG_UIConfirmPurchase] || b.Proto.TagBits[ProtoCard.TAG_UIConfirmPurchase])
            {
                // Only get here  if one of them has the bit set specifically
                if (a.Proto.TagBits[ProtoCard.TAG_Spell] && !b.Proto.TagBits[ProtoCard.TAG_Spell])	return 1.CompareTo(-1);
                if (!a.Proto.TagBits[ProtoCard.TAG_Spell] && b.Proto.TagBits[ProtoCard.TAG_Spell])	return (-1).CompareTo(1);
                if (a.Proto.IsDisposable && !b.Proto.IsDisposable)	return 1.CompareTo(-1);
                if (!a.Proto.IsDisposable && b.Proto.IsDisposable)	return (-1).CompareTo(1);
                // With exactly one card tagged, after the spell and disposable rules the tagged
                // card sorts after the other, as in the prototype Default comparer.
                if (a.Proto.TagBits[ProtoCard.TAG_UIConfirmPurchase]) return 1.CompareTo(-1);
            }
            // Reached only when exactly one card is tagged, the earlier rules did not decide and b
            // is the tagged one, so a comes first.
            return (-1).CompareTo(1);

        });

        // Star order: more stars first, then higher sublevel, then prototype Id. The Id comparison
        // runs b against a, so for equal stars and sublevel the higher Id comes first.
        sortFunctions.Add(Sort.Star, delegate(RTSCardInstanceData a, RTSCardInstanceData b)
        {
            if (a.Stars == b.Stars)
            {
                if (b.GetSublevel() == a.GetSublevel())
                {
                    return b.Proto.Id.CompareTo(a.Proto.Id);
                }
                else
                {
                    return b.GetSublevel().CompareTo(a.GetSublevel());
                }
            }
            return b.Stars.CompareTo(a.Stars);
        });

        // Level order: disposable cards go last (literal 1 and -1), then higher sublevel first,
        // then more stars, then higher prototype Id, because every comparison runs b against a.
        sortFunctions.Add(Sort.Level, delegate(RTSCardInstanceData a, RTSCardInstanceData b)
        {
            if (a.Proto.IsDisposable && !b.Proto.IsDisposable) return 1;
            if (b.Proto.IsDisposable && !a.Proto.IsDisposable) return -1;
            if (b.GetSublevel() == a.GetSublevel())
            {
                if (b.Stars == a.Stars)
                {
                    return b.Proto.Id.CompareTo(a.Proto.Id);
                }
                else
                {
                    return b.Stars.CompareTo(a.Stars);
                }
            }
            else
            {
                return b.GetSublevel().CompareTo(a.GetSublevel());
            }
        });

        // All and Buildings each get their own dictionary with identical comparers.
        switch (mode)
        {
            case SortMode.All:
                mSortFunctions = sortFunctions;
                break;
            case SortMode.Battle:
                break;
            case SortMode.Buildings:
                mSortFunctionsBuildings = sortFunctions;
                break;
        }
    }

    /// <summary>
    /// GetComponentsInChildren with true includes inactive children and the root object itself, so
    /// the whole hierarchy moves to the new layer. Unity layers are indices 0 to 31.
    /// </summary>
    public static void SetLayers(GameObject gameObject, int layer)
    {
        foreach(Transform t in gameObject.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.layer = layer;
        }
    }

    /// <summary>
    /// One row of the stat list built by the two stat methods and rendered in their SetupContainer
    /// callbacks.
    /// </summary>
    private class StatData
    {
        public string Title;
        public string Icon;
        /// <summary>
        /// Value shown as the current stat; it goes through ToInt before formatting, so only its
        /// integer form is displayed.
        /// </summary>
        public FixedPointNumber From;
        /// <summary>
        /// Upgraded value. Zero means there is no upgrade to show. The stripNotUpgraded option
        /// drops rows where this is zero or equal to From.
        /// </summary>
        public FixedPointNumber To;
        /// <summary>
        /// Composite format that wraps the number text, so "{0}s" turns 5 into "5s"; the upgrade
        /// difference uses the same format.
        /// </summary>
        public string Format = "{0}";
        /// <summary>
        /// When set, it replaces the whole numeric From text; such rows never set To, so
        /// stripNotUpgraded removes them.
        /// </summary>
        public string FromString;
        /// <summary>
        /// Passed to int.ToString; null gives the default integer text.
        /// </summary>
        public string ToStringFormat;
    }

    /// <summary>
    /// Returns the inspector colour block, or a default one if Awake has not run yet.
    /// </summary>
    public static ColorBlock ActiveButtonColors
    {
        get
        {
            if (sInstance != null)
            {
                return sInstance.ActiveButtonColorsInternal;
            }
            else
            {
                // Before Awake, this reports through DebugUtils.Assert and returns
                // default(ColorBlock), whose colours are all zero (transparent black) and whose
                // multiplier is 0.
                DebugUtils.Assert("UIHelpers referenced before it is awakened.  Returning uninitialized colorblock");
                return default(ColorBlock);
            }
        }
    }

    /// <summary>
    /// Builds stat rows for a spell card, and its upgrade if one is given, from abilities created
    /// inside the emulated battle sim. Each effect of the base ability adds rows, and an upgrade
    /// value is filled in only when the effect at the same index in the upgrade is strictly larger.
    /// Rows are then filtered, trimmed and bound to children of container.
    /// </summary>
    public static void SetupStatsForSpellCardUpgrade(RuntimeCardReference cardRef, Transform container, GameObject statObject, RuntimeCardReference upgradeRef, System.Action<GameObject, int> callback = null, bool stripNotUpgraded = false, int clampLast = 0)
    {
        // First update the battle sim emulation so we can create objects and set their state up properly
        RTSArmy emulationArmy = Anvil.BuilderSim.Army.Clone();

        // The clone takes the card, and later its upgrade, so the emulated sim builds ability
        // objects for them; Anvil.BuilderSim.Army itself is not changed.
        emulationArmy.BattleAbilities.Add(new BattleCardData(cardRef));

        bool showUpgrade = false;
        ProtoAbility upgradeProto = null;
        RTSAbility upgradeAbility = null;
        // RuntimeCardReference.Null means there is no upgrade: showUpgrade stays false and every
        // To stays zero.
        if (upgradeRef != RuntimeCardReference.Null)
        {
            showUpgrade = true;
            // A standalone ability that the loop below replaces with the emulated one when a match
            // is found.
            upgradeAbility = new RTSAbility(upgradeRef);
            emulationArmy.BattleAbilities.Add(new BattleCardData(upgradeRef));
        }

        // Fallback used only if the emulated army has no entry whose Card equals cardRef.
        RTSAbility baseAbility = new RTSAbility(cardRef);

        // This must run after both cards are added to the army and before EmulatedBattleSim is
        // read, otherwise the loop below sees the previous emulation.
        Anvil.UxManager.RefreshBattleSimEmulationWithArmy(emulationArmy);

        List<BattleCardData> battleAbilities = Anvil.UxManager.EmulatedBattleSim.AttackingArmy.BattleAbilities;
        // Both checks run for every entry with no break, so if a card appears more than once, the
        // last matching entry wins.
        foreach (var battleAbilityData in battleAbilities)
        {
            if (battleAbilityData.Card == cardRef)
            {
                baseAbility = battleAbilityData.Ability;
            }
            if (battleAbilityData.Card == upgradeRef)
            {
                upgradeAbility = battleAbilityData.Ability;
            }
        }

        var stats = new List<StatData>();

        // upgradeProto acts only as a flag below: non-null means an upgrade ability exists and its
        // effects can be indexed.
        if (upgradeAbility != null)
        {
            upgradeProto = upgradeAbility.mProtoAbility;
        }

        // The upgrade effect is taken at the same index i as the base effect. The as casts give
        // null when the upgrade's effect at that index has another type, and most cases then show
        // no upgrade value.
        for (int i = 0; i < baseAbility.Effects.Count; i++)
        {
            switch (baseAbility.Effects[i].Proto.Type)
            {
                case ProtoAbilityEffect.EffectType.Damage:
                    var damageEffect = baseAbility.Effects[i] as RTSDamageUnitEffect;
                    RTSDamageUnitEffect upgradeDamageEffect = null;

                    if (upgradeProto != null)
                    {
                        upgradeDamageEffect = upgradeAbility.Effects[i] as RTSDamageUnitEffect;
                    }

                    // The damage row uses the card-level Damage, not a number from the effect.
                    // Example: base 100 and upgrade 130 show as "100 +30".
                    StatData data = new StatData { Title = "Damage:", Icon = "AttackEdge_Icon", From = cardRef.Damage};
                    // To is set only when the upgrade is strictly larger; an equal or smaller
                    // value leaves To at zero, so the row shows the base value alone.
                    if (showUpgrade && upgradeRef != RuntimeCardReference.Null && upgradeRef.Damage > cardRef.Damage)
                    {
                        data.To = upgradeRef.Damage;
                    }
                    stats.Add(data);

                    // WARNING!  Don't show radius if the card actually has zero radius - they are just showing AbilityRange for those radiuses as an approximation of effect
                    if (damageEffect.SplashRadius > 0)
                    {
                        data = new StatData { Title = "Radius:", Icon = "Target_Icon", From = damageEffect.SplashRadius };
                        if (showUpgrade && upgradeDamageEffect != null && upgradeDamageEffect.SplashRadius > damageEffect.SplashRadius)
                        {
                            data.To = upgradeDamageEffect.SplashRadius;
                        }
                        stats.Add(data);
                    }
                    break;
                case ProtoAbilityEffect.EffectType.Heal:
                    var healEffect = baseAbility.Effects[i] as RTSHealUnitEffect;
                    RTSHealUnitEffect upgradeHealEffect = null;

                    if (upgradeProto != null)
                    {
                        upgradeHealEffect = upgradeAbility.Effects[i] as RTSHealUnitEffect;
                    }

                    // Heal amount is a fraction scaled to a percentage: 0.25 becomes From 25 and
                    // shows as "25%". ToStringFormat "#" prints the integer without forced digits.
                    data = new StatData { Title = "Heal Amount:", Icon = "Health_Icon", From = healEffect.Amount * 100, Format = "{0}%", ToStringFormat = "#" };
                    if (showUpgrade && upgradeHealEffect.Amount > healEffect.Amount)
                    {
                        data.To = upgradeHealEffect.Amount * 100;
                    }
                    stats.Add(data);

                    // The radius row is shown only when the heal splashes.
                    if (healEffect.SplashRadius > 0)
                    {
                        data = new StatData { Title = "Radius:", Icon = "Range_Icon", From = healEffect.SplashRadius };
                        if (showUpgrade && upgradeHealEffect != null && upgradeHealEffect.SplashRadius > healEffect.SplashRadius)
                        {
                            data.To = upgradeHealEffect.SplashRadius;
                        }
                        stats.Add(data);
                    }
                    break;
                case ProtoAbilityEffect.EffectType.Taunt:
                    var tauntEffect = baseAbility.Effects[i] as RTSTauntEffect;
                    RTSTauntEffect upgradeTauntEffect = null;

                    if (upgradeProto != null)
                    {
                        upgradeTauntEffect = upgradeAbility.Effects[i] as RTSTauntEffect;
                    }

                    // Taunt values come from the effect's prototype cast to
                    // ProtoAbilityTauntEffect rather than from the runtime effect.
                    data = new StatData { Title = "Radius:", Icon = "Range_Icon", From = ((ProtoAbilityTauntEffect)tauntEffect.Proto).Radius };
                    if (showUpgrade && upgradeTauntEffect != null && ((ProtoAbilityTauntEffect)upgradeTauntEffect.Proto).Radius > ((ProtoAbilityTauntEffect)tauntEffect.Proto).Radius)
                    {
                        data.To = ((ProtoAbilityTauntEffect)upgradeTauntEffect.Proto).Radius;
                    }
                    stats.Add(data);

                    // The taunt duration is shown with a seconds suffix.
                    data = new StatData { Title = "Duration:", Icon = "Number_Icon", From = ((ProtoAbilityTauntEffect)tauntEffect.Proto).TauntDuration, Format = "{0}s" };
                    if (showUpgrade && upgradeTauntEffect != null && ((ProtoAbilityTauntEffect)upgradeTauntEffect.Proto).TauntDuration > ((ProtoAbilityTauntEffect)tauntEffect.Proto).TauntDuration)
                    {
                        data.To = ((ProtoAbilityTauntEffect)upgradeTauntEffect.Proto).TauntDuration;
                    }
                    stats.Add(data);
                    break;
                case ProtoAbilityEffect.EffectType.HealOverTime:
                    var healOverTimeEffect = baseAbility.Effects[i] as HealOverTimeUnitEffect;
                    HealOverTimeUnitEffect upgradeHealOverTimeEffect = null;

                    if (upgradeProto != null)
                    {
                        upgradeHealOverTimeEffect = upgradeAbility.Effects[i] as HealOverTimeUnitEffect;
                    }

                    // Amount is shown as-is, with no percentage scaling, unlike the instant heal
                    // above.
                    data = new StatData { Title = "Heal Amount Per Second:", Icon = "Health_Icon", From = healOverTimeEffect.Amount };
                    if (showUpgrade && upgradeHealOverTimeEffect != null && upgradeHealOverTimeEffect.Amount > healOverTimeEffect.Amount)
                    {
                        data.To = upgradeHealOverTimeEffect.Amount;
                    }
                    stats.Add(data);

                    if (healOverTimeEffect.Radius > 0)
                    {
                        data = new StatData { Title = "Radius:", Icon = "Range_Icon", From = healOverTimeEffect.Radius };
                        if (showUpgrade && upgradeHealOverTimeEffect != null && upgradeHealOverTimeEffect.Radius > healOverTimeEffect.Radius)
                        {
                            data.To = upgradeHealOverTimeEffect.Radius;
                        }
                        stats.Add(data);
                    }

                    // Duration is a TimeSpan. Only positive durations get a row, and whole seconds
                    // are taken through TotalSeconds: 4 seconds gives From 4, shown as "4s".
                    if (healOverTimeEffect.Duration > TimeSpan.Zero)
                    {
                        data = new StatData { Title = "Duration:", Icon = "Number_Icon", From = (FixedPointNumber)healOverTimeEffect.Duration.TotalSeconds, Format = "{0}s" };
                        if (showUpgrade && upgradeHealOverTimeEffect != null && upgradeHealOverTimeEffect.Duration.TotalSeconds > healOverTimeEffect.Duration.TotalSeconds)
                        {
                            data.To = (FixedPointNumber)upgradeHealOverTimeEffect.Duration.TotalSeconds;
                        }
                        stats.Add(data);
                    }
                    break;
                case ProtoAbilityEffect.EffectType.DamageOverTime:
                    var dotEffect = baseAbility.Effects[i] as DamageOverTimeUnitEffect;
                    DamageOverTimeUnitEffect upgradeDotEffect = null;

                    if (upgradeProto != null)
                    {
                        upgradeDotEffect = upgradeAbility.Effects[i] as DamageOverTimeUnitEffect;
                    }

                    // Damage-over-time rows follow the same pattern as heal over time: amount,
                    // then radius if positive, then duration if positive.
                    data = new StatData { Title = "Damage:", Icon = "AttackEdge_Icon", From = dotEffect.Amount };
                    if (showUpgrade && upgradeDotEffect != null && upgradeDotEffect.Amount > dotEffect.Amount)
                    {
                        data.To = upgradeDotEffect.Amount;
                    }
                    stats.Add(data);
                    
                    if (dotEffect.Radius > 0)
                    {
                        data = new StatData { Title = "Radius:", Icon = "Range_Icon", From = dotEffect.Radius };
                        if (showUpgrade && upgradeDotEffect != null && upgradeDotEffect.Radius > dotEffect.Radius)
                        {
                            data.To = upgradeDotEffect.Radius;
                        }
                        stats.Add(data);
                    }

                    if (dotEffect.Duration > TimeSpan.Zero)
                    {
                        data = new StatData { Title = "Duration:", Icon = "Number_Icon", From = (FixedPointNumber)dotEffect.Duration.TotalSeconds, Format = "{0}s" };
                        if (showUpgrade && upgradeDotEffect != null && upgradeDotEffect.Duration.TotalSeconds > dotEffect.Duration.TotalSeconds)
                        {
                            data.To = (FixedPointNumber)upgradeDotEffect.Duration.TotalSeconds;
                        }
                        stats.Add(data);
                    }
                    break;
                case ProtoAbilityEffect.EffectType.UnitStatMod:
                    var unitStatModEffect = baseAbility.Effects[i] as UnitStatModEffect;
                    UnitStatModEffect upgradeUnitStatModEffect = null;

                    if (upgradeProto != null)
                    {
                        upgradeUnitStatModEffect = upgradeAbility.Effects[i] as UnitStatModEffect;
                    }

                    // The stat change is shown as an absolute percentage, so both boosts and
                    // reductions read positive: Amount -0.3 gives 30. The upgrade test compares
                    // absolute raw amounts before scaling.
                    data = new StatData { Title = "Effect:", Icon = "Range_Icon", From = FixedPointNumber.Abs(unitStatModEffect.Amount * 100) };
                    if (showUpgrade && upgradeUnitStatModEffect != null && FixedPointNumber.Abs(upgradeUnitStatModEffect.Amount) > FixedPointNumber.Abs(unitStatModEffect.Amount))
                    {
                        data.To = FixedPointNumber.Abs(upgradeUnitStatModEffect.Amount * 100);
                    }
                    stats.Add(data);

                    if (unitStatModEffect.Radius > 0)
                    {
                        data = new StatData { Title = "Radius:", Icon = "Range_Icon", From = unitStatModEffect.Radius };
                        if (showUpgrade && upgradeUnitStatModEffect != null && upgradeUnitStatModEffect.Radius > unitStatModEffect.Radius)
                        {
                            data.To = upgradeUnitStatModEffect.Radius;
                        }
                        stats.Add(data);
                    }

                    if (unitStatModEffect.Duration > TimeSpan.Zero)
                    {
                        data = new StatData { Title = "Duration:", Icon = "Number_Icon", Format = "{0}s", From = (FixedPointNumber)unitStatModEffect.Duration.TotalSeconds };
                        if (showUpgrade && upgradeUnitStatModEffect != null && upgradeUnitStatModEffect.Duration.TotalSeconds > unitStatModEffect.Duration.TotalSeconds)
                        {
                            data.To = (FixedPointNumber)upgradeUnitStatModEffect.Duration.TotalSeconds;
                        }
                        stats.Add(data);
                    }
                    break;
                case ProtoAbilityEffect.EffectType.Stun:
                    var stunEffect = baseAbility.Effects[i] as StunUnitEffect;
                    StunUnitEffect upgradeStunEffect = null;

                    if (upgradeProto != null)
                    {
                        upgradeStunEffect = upgradeAbility.Effects[i] as StunUnitEffect;
                    }

                    // Stun time is converted from TimeSpan to seconds; the upgrade test compares
                    // the TimeSpans directly.
                    data = new StatData { Title = "Stun Duration:", Icon = "Number_Icon", Format = "{0}s", From = (FixedPointNumber)stunEffect.StunTime.TotalSeconds };
                    if (showUpgrade && upgradeStunEffect != null && upgradeStunEffect.StunTime > stunEffect.StunTime)
                    {
                        data.To = (FixedPointNumber)upgradeStunEffect.StunTime.TotalSeconds;
                    }
                    stats.Add(data);

                    if (stunEffect.Radius > 0)
                    {
                        data = new StatData { Title = "Radius:", Icon = "Range_Icon", From = stunEffect.Radius };
                        if (showUpgrade && upgradeStunEffect != null && upgradeStunEffect.Radius > stunEffect.Radius)
                        {
                            data.To = upgradeStunEffect.Radius;
                        }
                        stats.Add(data);
                    }
                    break;
                case ProtoAbilityEffect.EffectType.Charm:
                    var charmEffect = baseAbility.Effects[i] as RTSCharmEffect;
                    RTSCharmEffect upgradeCharmEffect = null;
                    if (upgradeProto != null)
                    {
                        upgradeCharmEffect = upgradeAbility.Effects[i] as RTSCharmEffect;
                    }

                    // Charm rows list the duration first, then the radius if it is positive.
                    data = new StatData { Title = "Charm Duration:", Icon = "Number_Icon", Format = "{0}s", From = (FixedPointNumber)charmEffect.Duration.TotalSeconds };
                    if (showUpgrade && upgradeCharmEffect != null && upgradeCharmEffect.Duration.TotalSeconds > charmEffect.Duration.TotalSeconds)
                    {
                        data.To = (FixedPointNumber)upgradeCharmEffect.Duration.TotalSeconds;
                    }
                    stats.Add(data);

                    if (charmEffect.Radius > 0)
                    {
                        data = new StatData { Title = "Radius:", Icon = "Range_Icon", From = charmEffect.Radius };
                        if (showUpgrade && upgradeCharmEffect != null && upgradeCharmEffect.Radius > charmEffect.Radius)
                        {
                            data.To = upgradeCharmEffect.Radius;
                        }
                        stats.Add(data);
                    }

                    break;
                case ProtoAbilityEffect.EffectType.ManaRegen:
                    var manaBoost = baseAbility.Effects[i] as RTSManaRegenEffect;
                    RTSManaRegenEffect upgradeManaBoostEffect = null;

                    if (upgradeProto != null)
                    {
                        upgradeManaBoostEffect = upgradeAbility.Effects[i] as RTSManaRegenEffect;
                    }

                    // This row reads ProjectileSpeed through a float, takes the absolute value and
                    // scales it by 100: 0.5 becomes 50. The upgrade test uses FixedPointNumber.Abs
                    // on the unscaled values.
                    data = new StatData { Title = "Effect:", Icon = "Range_Icon", From = (FixedPointNumber)Math.Abs(manaBoost.ProjectileSpeed.ToFloat() * 100) };
                    if (showUpgrade && upgradeManaBoostEffect != null && FixedPointNumber.Abs(upgradeManaBoostEffect.ProjectileSpeed) > FixedPointNumber.Abs(manaBoost.ProjectileSpeed))
                    {
                        data.To = (FixedPointNumber)Math.Abs(upgradeManaBoostEffect.ProjectileSpeed.ToFloat() * 100);
                    }
                    stats.Add(data);
                    break;
                case ProtoAbilityEffect.EffectType.MeteorShower:
                    var meteorEffect = baseAbility.Effects[i] as RTSMeteorShowerEffect;
                    RTSMeteorShowerEffect upgradeMeteorEffect = null;

                    if (upgradeProto != null)
                    {
                        upgradeMeteorEffect = upgradeAbility.Effects[i] as RTSMeteorShowerEffect;
                    }

                    data = new StatData { Title = "Damage:", Icon = "AttackEdge_Icon", From = meteorEffect.Amount };
                    if (showUpgrade && upgradeMeteorEffect != null && upgradeMeteorEffect.Amount > meteorEffect.Amount)
                    {
                        data.To = upgradeMeteorEffect.Amount;
                    }
                    stats.Add(data);

                    // Meteor rows use the maximum radius and maximum duration. DurationMax is
                    // already a number, so it needs no TimeSpan conversion.
                    if (meteorEffect.RadiusMax > 0)
                    {
                        data = new StatData { Title = "Radius:", Icon = "Range_Icon", From = meteorEffect.RadiusMax };
                        if (showUpgrade && upgradeMeteorEffect != null && upgradeMeteorEffect.RadiusMax > meteorEffect.RadiusMax)
                        {
                            data.To = upgradeMeteorEffect.RadiusMax;
                        }
                        stats.Add(data);
                    }
                    if (meteorEffect.DurationMax > 0)
                    {
                        data = new StatData { Title = "Duration:", Icon = "Number_Icon", Format = "{0}s", From = meteorEffect.DurationMax };
                        if (showUpgrade && upgradeMeteorEffect != null && upgradeMeteorEffect.DurationMax > meteorEffect.DurationMax)
                        {
                            data.To = upgradeMeteorEffect.DurationMax;
                        }
                        stats.Add(data);
                    }
                    break;
                case ProtoAbilityEffect.EffectType.Hurricane:
                    // A hurricane carries a unit prototype; cardUnit supplies the healer check and
                    // move speed, and upgradeUnit gates every upgrade value in this case.
                    ProtoUnit cardUnit = null, upgradeUnit = null;
                    var hurricaneEffect = baseAbility.Effects[i] as RTSHurricaneEffect;
                    RTSHurricaneEffect upgradeHurricaneEffect = null;

                    if (hurricaneEffect != null)
                    {
                        cardUnit = hurricaneEffect.Unit;
                    }

                    if (upgradeProto != null)
                    {
                        upgradeHurricaneEffect = upgradeAbility.Effects[i] as RTSHurricaneEffect;
                        if (upgradeHurricaneEffect != null)
                        {
                            upgradeUnit = upgradeHurricaneEffect.Unit;
                        }
                    }

                    // Rate comes from the card-level DamagePerSecond, labelled as healing when the
                    // unit's behaviour prototype reports IsHealer.
                    if (cardRef.DamagePerSecond > 0)
                    {
                        data = new StatData();
                        if (((ProtoUnitBehavior)cardUnit.BehaviorId.Proto).IsHealer)
                        {
                            data.Title = "Healing:";
                            data.Icon = "Health_Icon";
                        }
                        else
                        {
                            data.Title = "Damage:";
                            data.Icon = "AttackEdge_Icon";
                        }

                        data.From = cardRef.DamagePerSecond;
                        if (showUpgrade && upgradeUnit != null && upgradeRef.DamagePerSecond > cardRef.DamagePerSecond)
                        {
                            data.To = upgradeRef.DamagePerSecond;
                        }
                        stats.Add(data);
                    }

                    if (cardUnit.MoveSpeed > 0)
                    {
                        data = new StatData { Title = "Move Speed: ", Icon = "MoveSpeed_Icon", From = cardUnit.MoveSpeed };
                        if (showUpgrade && upgradeUnit != null && upgradeUnit.MoveSpeed > cardUnit.MoveSpeed)
                        {
                            data.To = upgradeUnit.MoveSpeed;
                        }
                        stats.Add(data);
                    }

                    if (hurricaneEffect.Duration > TimeSpan.Zero)
                    {
                        data = new StatData { Title = "Duration: ", Icon = "Number_Icon", Format = "{0}s", From = (FixedPointNumber)hurricaneEffect.Duration.TotalSeconds };
                        // The duration upgrade requires upgradeUnit; its TimeSpans are compared
                        // before being shown in seconds.
                        if (showUpgrade && upgradeUnit != null && upgradeHurricaneEffect.Duration > hurricaneEffect.Duration)
                        {
                            data.To = (FixedPointNumber)upgradeHurricaneEffect.Duration.TotalSeconds;
                        }
                        stats.Add(data);
                    }
                    break;

                case ProtoAbilityEffect.EffectType.ChainLightning:
                    var chainLightningEffect = baseAbility.Effects[i] as RTSChainLightningEffect;
                    RTSChainLightningEffect upgradeChainLightningEffect = null;

                    if (upgradeProto != null)
                    {
                        upgradeChainLightningEffect = upgradeAbility.Effects[i] as RTSChainLightningEffect;
                    }

                    // The chain-lightning amount and chain distance each become a row; chain
                    // distance appears only when positive.
                    data = new StatData { Title = "Damage:", Icon = "AttackEdge_Icon", From = chainLightningEffect.Amount };
                    if (showUpgrade && upgradeChainLightningEffect.Amount > chainLightningEffect.Amount)
                    {
                        data.To = upgradeChainLightningEffect.Amount;
                    }
                    stats.Add(data);

                    if (chainLightningEffect.ChainDistance > 0)
                    {
                        data = new StatData { Title = "Chain Distance:", Icon = "Number_Icon", From = chainLightningEffect.ChainDistance };
                        if (showUpgrade && upgradeChainLightningEffect != null && upgradeChainLightningEffect.ChainDistance > chainLightningEffect.ChainDistance)
                        {
                            data.To = upgradeChainLightningEffect.ChainDistance;
                        }
                        stats.Add(data);
                    }
                    break;
            }
        }

        // The loop walks a copy because removing from a List while enumerating that same list
        // throws InvalidOperationException. Rows whose To is zero, including text-only rows, are
        // dropped, as are rows where To equals From.
        if (stripNotUpgraded)
        {
            foreach (var stat in new List<StatData>(stats))
            {
                if (stat.To == 0 || stat.From == stat.To)
                {
                    stats.Remove(stat);
                }
            }
        }

        // Keeps only the last clampLast rows. Example: 5 rows with clampLast 2 gives GetRange(3,
        // 2), the rows at indices 3 and 4. A value of 0 or less keeps every row.
        if (clampLast > 0)
        {
            if (stats.Count > clampLast)
            {
                stats = stats.GetRange(stats.Count - clampLast, clampLast);
            }
        }

        // The lambda reads the stats variable after the reassignment above, so index i matches the
        // list given to SetupContainer. T is inferred as UnitInfoStatObject from the delegate
        // parameter.
        SetupContainer(statObject, container.gameObject, stats, delegate(UnitInfoStatObject info, int i)
        {
            var data = stats[i];
            info.StatHeader.text = data.Title;
            info.StatDesc.text = data.FromString ?? string.Format(data.Format, data.From.ToInt().ToString(data.ToStringFormat));
            if (data.To > 0)
            {
                var difference = data.To - data.From;
                // An upgraded row shows the base value and then the difference in green with the
                // same format. Example: From 120, To 150 and Format "{0}" gives "120
                // <color=green>+30</color>"; heal 25% to 30% gives "25% <color=green>+5%</color>".
                info.StatDesc.text = string.Format("{0} <color=green>+{1}</color>", string.Format(data.Format, data.From.ToInt().ToString(data.ToStringFormat)), string.Format(data.Format, difference.ToInt().ToString(data.ToStringFormat)));
            }
            else
            {
                // Rows without an upgrade are set to white; upgraded rows keep whatever colour the
                // child already had.
                info.StatHeader.color = Color.white;
                info.StatDesc.color = Color.white;
            }
            if (info.ResourceImage != null)
            {
                // The icon name is resolved to a sprite by UIManager only when the row object has
                // an image slot.
                info.ResourceImage.sprite = UIManager.GetHackSpriteByName(data.Icon);
            }

            if (callback != null)
            {
                 // The caller's hook runs last, after the row's text and icon are set, and
                 // receives the row object and its index.
                 callback(info.gameObject, i);
            }
        });
    }

    /// <summary>
    /// Fills the stat tooltip for a building or unit card with HP and either a rate or a single
    /// damage value. It prefers an object already in the emulated sim, otherwise spawns one there,
    /// and falls back to card-level numbers when no object exists.
    /// </summary>
    public static void SetupStatTooltipForCard(RuntimeCardReference cardRef, int inventoryIndex, GameObject objectToAttach, bool IsEnemyDefense = false, Camera camera = null)
    {
        // Refreshes the emulation from the current state before the search, so defenders reflect
        // the present base.
        Anvil.UxManager.RefreshBattleSimEmulation();

        // Get the sim emulator and the building task object
        RTSBattleSim emulationBattleSim = Anvil.UxManager.EmulatedBattleSim;
        RTSBattleObject battleObjectToInspect = null;

        var statTypes = new List<MiniInfoObj.Types>();
        var statValues = new List<FixedPointNumber>();

        // Attempt to get hold of any already spawned object
        if (cardRef.ProtoBuilding != null)
        {
            // Only buildings are searched for; enemy defenses are matched by card reference, the
            // player's own buildings by the inventory index on their builder object, and the first
            // match ends the loop.
            foreach (RTSBattleObject defenderObj in emulationBattleSim.DefenderUnits)
            {
                if (IsEnemyDefense)
                {
                    if (defenderObj.RuntimeCardReference.Equals(cardRef))
                    {
                        battleObjectToInspect = defenderObj;
                        break;
                    }
                }
                else
                {
                    if (defenderObj.BuilderObject.AssociatedCardIdx == inventoryIndex)
                    {
                        battleObjectToInspect = defenderObj;
                        break;
                    }
                }
            }
        }

        // Otherwise simulate one
        if (battleObjectToInspect == null)
        {
            // When nothing matched, an inspection-only building or a single attacker unit at the
            // origin is created inside the emulation.
            if (cardRef.ProtoBuilding != null)
            {
                // Create a building inside the battle sim, but don't add it into the outcome container
                battleObjectToInspect = emulationBattleSim.CreateBuildingUnitForInspection(cardRef, FVector2.Zero);
            }
            else if (cardRef.ProtoUnit != null)
            {
                battleObjectToInspect = emulationBattleSim.SpawnSingleUnit(Vec2i16.Zero, cardRef, Team.Attacker);
            }
        }

        // Max HP is read from the sim object when one exists, otherwise from the card. A zero
        // result adds no HP entry.
        FixedPointNumber maxHp = FixedPointNumber.Zero;
        if (battleObjectToInspect != null)
        {
            maxHp = battleObjectToInspect.MaxHP;
        }
        else
        {
            maxHp = cardRef.MaxHP;
        }

        if (maxHp > 0)
        {
            statTypes.Add(MiniInfoObj.Types.HP);
            statValues.Add(maxHp);
        }

        FixedPointNumber DPS = FixedPointNumber.Zero;
        // The rate is damage divided by BaseAttackSpeed, preferring the sim object's damage.
        // Example: damage 60 and BaseAttackSpeed 1.5 give 40.
        if (battleObjectToInspect != null && cardRef.ProtoUnit.BaseAttackSpeed > 0 && battleObjectToInspect.Damage > 0)
        {
            DPS = battleObjectToInspect.Damage / cardRef.ProtoUnit.BaseAttackSpeed;
        } 
        else if (cardRef.ProtoUnit != null && cardRef.ProtoUnit.BaseAttackSpeed > 0 && cardRef.Damage > 0)
        {
           DPS = cardRef.Damage / cardRef.ProtoUnit.BaseAttackSpeed;
        }

        if (DPS > 0)
        {
            // A healer behaviour turns the same number into a Healing entry instead of a Damage
            // entry.
            if (((ProtoUnitBehavior)cardRef.ProtoUnit.BehaviorId.Proto).IsHealer)
            {
                statTypes.Add(MiniInfoObj.Types.Healing);
                statValues.Add(DPS);
            }
            else
            {
                statTypes.Add(MiniInfoObj.Types.Damage);
                statValues.Add(DPS);
            }
        }
        else
        {
            // Without a rate, a single damage value is used, from the sim object if it has one and
            // otherwise from the card.
            FixedPointNumber damage = FixedPointNumber.Zero;
            if (battleObjectToInspect != null && cardRef.ProtoUnit.BaseAttackSpeed > 0 && battleObjectToInspect.Damage > 0)
            {
                damage = battleObjectToInspect.Damage;
            }
            else if(cardRef.Damage > 0)
            {
                damage = cardRef.Damage;
            }

            if (damage > 0)
            {
                // Here the heal label depends on the card ability's root effect type, not on unit
                // behaviour.
                if (cardRef.ProtoAbility.RootEffect.Type == ProtoAbilityEffect.EffectType.Heal)
                {
                    statTypes.Add(MiniInfoObj.Types.Healing);
                    statValues.Add(damage);
                }
                else
                {
                    statTypes.Add(MiniInfoObj.Types.Damage);
                    statValues.Add(damage);
                }
            }
        }

        // statTypes and statValues are parallel lists: entry k of one describes entry k of the
        // other, so they are always added in pairs.
        UIManager.Instance.StatTooltip.Setup(objectToAttach, statTypes, statValues, camera);
    }

    /// <summary>
    /// Builds upgrade-comparison rows for a building or unit card; spell cards are handed to
    /// SetupStatsForSpellCardUpgrade. It sets up the emulation, obtains a base object A and, when
    /// an upgrade is given, an object B, reads health, rate or damage, range, production, capacity,
    /// deploy count, move speed and UX text, then filters, trims and binds the rows.
    /// </summary>
    public static void SetupStatsForCardUpgrade(RuntimeCardReference cardRef, Transform container, GameObject statObject, RuntimeCardReference upgradeRef, bool IsEnemyDefense = false, System.Action<GameObject, int> callback = null, bool stripNotUpgraded = false, int clampLast = 0)
    {
        // Spell cards take the ability-based path and return at once.
        if (cardRef.ProtoSpell != null)
        {
            SetupStatsForSpellCardUpgrade(cardRef, container, statObject, upgradeRef, callback, stripNotUpgraded);
            return;
        }

        bool showUpgrade = false;

        var stats = new List<StatData>();

        // Cards with bit 2 of TagBits set are emulated by cloning the generated battle's attacker
        // army and adding the card and its upgrade as battle abilities.
        if (cardRef.CardProto.TagBits[2])
        {
            RTSArmy emulationArmy = Anvil.UxManager.EmulatedBattleSim.GeneratedBattle.AttackerArmy.Clone();
            emulationArmy.BattleAbilities.Add(new BattleCardData(cardRef));

            if (upgradeRef != RuntimeCardReference.Null)
            {
                showUpgrade = true;
                emulationArmy.BattleAbilities.Add(new BattleCardData(upgradeRef));
            }

            Anvil.UxManager.RefreshBattleSimEmulationWithArmy(emulationArmy);
        }
        else if (cardRef.CardProto.IsBuildingCard)
        {
            // Building cards are emulated as builder objects instead of army entries.
            RTSBuilderObject upgradeBuilderObject = null;
            if (upgradeRef != RuntimeCardReference.Null)
            {
                showUpgrade = true;
                // The upgrade building is positioned at its footprint size while the base stays at
                // the origin, so the two objects occupy different spots.
                upgradeBuilderObject = RTSBuilderObject.FromRuntimeCardReference(upgradeRef);
                upgradeBuilderObject.Position = upgradeBuilderObject.ProtoBuilding.Footprint.ToFVector2();
            }
            RTSBuilderObject builderObject = RTSBuilderObject.FromRuntimeCardReference(cardRef);
            builderObject.Position = FVector2.Zero;
            // The refresh gets no army, only the two builder objects; upgradeBuilderObject is null
            // when there is no upgrade.
            Anvil.UxManager.RefreshBattleSimEmulationWithArmy(null, builderObject, upgradeBuilderObject);
        }

        RTSBattleSim emulationBattleSim = Anvil.UxManager.EmulatedBattleSim;
        RTSBattleObject battleObjectB = null;

        RTSBattleObject battleObjectA = null;

        // Attempt to get hold of any already spawned object
        if (cardRef.ProtoBuilding != null)
        {
            // Existing defenders are only looked for when IsEnemyDefense is set; the loop has no
            // break, so the last match for each reference is kept.
            foreach (RTSBattleObject defenderObj in emulationBattleSim.DefenderUnits)
            {
                if (IsEnemyDefense)
                {
                    if (defenderObj.RuntimeCardReference.Equals(cardRef))
                    {
                        battleObjectA = defenderObj;
                    }
                    if (defenderObj.RuntimeCardReference.Equals(upgradeRef))
                    {
                        battleObjectB = defenderObj;
                    }
                }
            }
        }

        // Otherwise simulate one
        if (battleObjectA == null)
        {
            // Spawning mirrors SetupStatTooltipForCard, except that every non-building card is
            // spawned as a unit.
            if (cardRef.ProtoBuilding != null)
            {
                // Create a building inside the battle sim, but don't add it into the outcome container
                battleObjectA = emulationBattleSim.CreateBuildingUnitForInspection(cardRef, FVector2.Zero);
            }
            else
            {
                battleObjectA = emulationBattleSim.SpawnSingleUnit(Vec2i16.Zero, cardRef, Team.Attacker);
            }
        }
        if (showUpgrade && battleObjectB == null)
        {
            // The upgrade building sits at the base building's footprint offset; an upgrade unit
            // is spawned offset from the origin by its own footprint.
            if (upgradeRef.ProtoBuilding != null)
            {
                // Create a building inside the battle sim, but don't add it into the outcome container
                battleObjectB = emulationBattleSim.CreateBuildingUnitForInspection(upgradeRef, cardRef.ProtoBuilding.Footprint.ToFVector2());
            }
            else
            {
                battleObjectB = emulationBattleSim.SpawnSingleUnit(Vec2i16.Zero + upgradeRef.ProtoUnit.Footprint, upgradeRef, Team.Attacker);
            }
        }

        int maxHp = 0;
        // HP is truncated to an int through ToInt. Example: 1500 rising to 2000 shows "1500 +500".
        maxHp = battleObjectA != null ? battleObjectA.MaxHP.ToInt() : cardRef.MaxHP.ToInt();

        if (maxHp > 0)
        {
            StatData data;
            data = new StatData {Title = "Health", Icon = "Health_Icon", From = maxHp};
            if (showUpgrade && battleObjectB.MaxHP > battleObjectA.MaxHP)
            {
                data.To = battleObjectB.MaxHP;
            }
            stats.Add(data);
        }

        FixedPointNumber DPS = FixedPointNumber.Zero;
        // The base rate uses the same damage ÷ BaseAttackSpeed rule as the tooltip, preferring the
        // sim object's damage.
        if (battleObjectA != null && cardRef.ProtoUnit.BaseAttackSpeed > 0 && battleObjectA.Damage > 0)
        {
            DPS = battleObjectA.Damage / cardRef.ProtoUnit.BaseAttackSpeed;
        }
        else if (cardRef.ProtoUnit.BaseAttackSpeed > 0 && cardRef.Damage > 0)
        {
            DPS = cardRef.Damage / cardRef.ProtoUnit.BaseAttackSpeed;
        }

        if (DPS > 0)
        {
            var data = new StatData();
            if (((ProtoUnitBehavior)cardRef.ProtoUnit.BehaviorId.Proto).IsHealer)
            {
                data.Title = "Healing:";
                data.Icon = "Health_Icon";
            }
            else
            {
                data.Title = "Damage:";
                data.Icon = "DPS_Icon";
            }

            data.From = DPS;
            // The upgrade rate is computed the same way from object B or upgradeRef, and it is
            // shown only if it beats the base rate.
            if (showUpgrade)
            {
                FixedPointNumber upDPS = FixedPointNumber.Zero;
                if (battleObjectB != null && upgradeRef.ProtoUnit.BaseAttackSpeed > 0 && battleObjectB.Damage > 0)
                {
                    upDPS = battleObjectB.Damage / upgradeRef.ProtoUnit.BaseAttackSpeed;
                }
                else if (upgradeRef.ProtoUnit.BaseAttackSpeed > 0 && upgradeRef.Damage > 0)
                {
                    upDPS = upgradeRef.Damage / upgradeRef.ProtoUnit.BaseAttackSpeed;
                }

                if (upDPS > DPS)
                {
                    data.To = upDPS;
                }
            }
            stats.Add(data);
        }
        else
        {
            // With no rate, the single damage value always comes from object A.
            FixedPointNumber damage = battleObjectA.Damage;
            if (damage > 0)
            {
                var data = new StatData();
                if (cardRef.ProtoAbility.RootEffect.Type == ProtoAbilityEffect.EffectType.Heal)
                {
                    data.Title = "Heal Amount:";
                    data.Icon = "Health_Icon";
                }
                else
                {
                    data.Title = "Damage:";
                    data.Icon = "AttackEdge_Icon";
                }

                data.From = damage;
                if (showUpgrade && battleObjectB.Damage > damage)
                {
                    data.To = battleObjectB.Damage;
                }
                stats.Add(data);
            }
        }

        FixedPointNumber rangeA = FixedPointNumber.Zero;

        // Range is the largest MaxRange among A's abilities, skipping runtime abilities. Example:
        // ranges 3 and 5 give 5.
        for (int a = 0; a < battleObjectA.Abilities.Count; a++)
        {
            RTSAbility ability = battleObjectA.Abilities[a];
            if (ability.IsRuntimeAbility) { continue; }

            if (ability.MaxRange > rangeA)
                rangeA = ability.MaxRange;
        }

        if (rangeA > 0)
        {
            var data = new StatData { Title = "Max Range:", Icon="Range_Icon", ToStringFormat = "#.#", From = rangeA };
            // B's range is found the same way and is shown only if larger than A's.
            if (showUpgrade && battleObjectB != null)
            {
                FixedPointNumber rangeB = FixedPointNumber.Zero;

                for (int b = 0; b < battleObjectB.Abilities.Count; b++)
                {
                    RTSAbility ability = battleObjectB.Abilities[b];
                    if (ability.IsRuntimeAbility) { continue; }

                    if (ability.MaxRange > rangeB)
                        rangeB = ability.MaxRange;
                }

                if (rangeB > rangeA)
                {
                    data.To = rangeB;
                }
            }
            stats.Add(data);
        }

        // Building stuff
        if (cardRef.ProtoBuilding != null)
        {
            RTSBuilderObject unitBuilderObject = battleObjectA.BuilderObject;
            ProtoBuilding building = cardRef.ProtoBuilding;
            // Production rows exist only for buildings that produce a resource.
            if (building.IsProducer && building.ResourceType == ProtoBuilding.ProductionType.resource)
            {
                StatData data;
                data = new StatData();
                string resourceName = ((ProtoResource)building.ResourceId.Proto).ResourceType.ToString();
                // The first letter of the resource enum name is upper-cased: a name "abc" gives
                // "Abc per hour:".
                data.Title = resourceName.Substring(0, 1).ToUpper() + resourceName.Substring(1) + " per hour:";

                if (unitBuilderObject != null)
                {
                    // The rate comes from A's builder object when there is one, otherwise from the
                    // card.
                    data.From = unitBuilderObject.ProductionRate;
                }
                else
                {
                    data.From = cardRef.ProductionRate;
                }

                data.Icon = UIManager.GetResourceIconName(((ProtoResource)building.ResourceId.Proto).ResourceType);
                if (unitBuilderObject != null)
                {
                    // Account for a maximum of 1 boost
                    if (unitBuilderObject.Task == RTSBuildingTask.Producing && Anvil.BuilderSim.BoostCard != -1)
                    {
                        // The boost branch runs only while producing with a boost card active, and
                        // only when the task's actual length differs from the base
                        // ProductionDuration.
                        if ((unitBuilderObject.TaskCompletionTime - unitBuilderObject.TaskStartTime).TotalSeconds != unitBuilderObject.ProductionDuration.ToDouble())
                        {
                            ProtoEconomicBoost boost = Anvil.BuilderSim.CardManager.GetInstance(Anvil.BuilderSim.BoostCard).GetAssociatedProtoBoost();
                            // The boost applies when it lists RTSResource.All or this building's
                            // resource.
                            if (boost.ResourcesToAffect.Contains(RTSResource.All) || boost.ResourcesToAffect.Contains(((ProtoResource)building.ResourceId.Proto).ResourceType))
                            {
                                data.Title = resourceName.Substring(0, 1).ToUpper() + resourceName.Substring(1) + " per hour: ";
                                // The rate is scaled by (100 + Amount) / 100: a rate of 200 with
                                // Amount 50 gives 200 × 150 / 100 = 300. The upgrade value is
                                // scaled the same way.
                                data.From = unitBuilderObject.ProductionRate * ((FixedPointNumber.OneHundred + boost.Amount) / FixedPointNumber.OneHundred);
                                if (showUpgrade && upgradeRef.ProductionRate > cardRef.ProductionRate)
                                {
                                    data.To = upgradeRef.ProductionRate * ((FixedPointNumber.OneHundred + boost.Amount) / FixedPointNumber.OneHundred);
                                }
                                stats.Add(data);
                            }
                        }
                    }
                    else
                    {
                        // With no active boost, the upgrade value is the upgrade card's base rate.
                        if (showUpgrade && upgradeRef.ProductionRate > cardRef.ProductionRate)
                        {
                            data.To = upgradeRef.ProductionRate;
                        }
                        stats.Add(data);
                    }
                }
            }

            // Capacity comes from the card, not the sim object, and is shown only when positive.
            if (cardRef.ProductionCapacity > FixedPointNumber.Zero)
            {
                StatData data;
                data = new StatData { Title = "Capacity: ", Icon = "Number_Icon", From = cardRef.ProductionCapacity };
                if (showUpgrade && upgradeRef.ProductionCapacity > cardRef.ProductionCapacity)
                {
                    data.To = upgradeRef.ProductionCapacity;
                }
                stats.Add(data);
            }
        }

        if (cardRef.ProtoAbility != null)
        {
            // Only summon effects add a row; the upgrade's effect at the same index i is cast to
            // ProtoAbilitySummonEffect and compared by SummonValues.Value.
            for (int i = 0; i < cardRef.ProtoAbility.Effects.Count; i++)
            {
                ProtoAbilityEffect.EffectType type = cardRef.ProtoAbility.Effects[i].Type;
                switch (type)
                {
                    case ProtoAbilityEffect.EffectType.Summon:
                        ProtoAbilitySummonEffect effect = (ProtoAbilitySummonEffect)cardRef.ProtoAbility.Effects[i];
                        StatData data;
                        data = new StatData { Title = "Deploy Count:", Icon = "Number_Icon", From = (FixedPointNumber)effect.SummonValues.Value };
                        if (showUpgrade)
                        {
                            ProtoAbilitySummonEffect uEffect = (ProtoAbilitySummonEffect)upgradeRef.ProtoAbility.Effects[i];
                            if (uEffect.SummonValues.Value > effect.SummonValues.Value)
                            {
                                data.To = uEffect.SummonValues.Value;
                            }
                        }
                        stats.Add(data);
                        break;
                }
            }
        }

        // Move speed comes from sim object A, and the upgrade value from B.
        FixedPointNumber speedA = battleObjectA.MoveSpeed;
        if (speedA > 0)
        {
            StatData data;
            data = new StatData { Title = "Move Speed:", Icon = "MoveSpeed_Icon", From = speedA };
            if (showUpgrade && battleObjectB.MoveSpeed > speedA)
            {
                data.To = battleObjectB.MoveSpeed;
            }
            stats.Add(data);
        }

        // Damage type and favourite target are free text from the card's UX prototype; they fill
        // FromString and never set To.
        ProtoCardUX ux = cardRef.CardProto.UxId.Proto as ProtoCardUX;

        if (ux != null && !string.IsNullOrEmpty(ux.DamageType))
        {
            var data = new StatData { Title = "Damage Type:", Icon = "AttackEdge_Icon", FromString = ux.DamageType };
            stats.Add(data);
        }

        if (ux != null && !string.IsNullOrEmpty(ux.FavoriteTarget))
        {
            var data = new StatData { Title = "Favorite Target:", Icon = "Target_Icon", FromString = ux.FavoriteTarget };
            stats.Add(data);
        }

        // The same filtering as in the spell path: rows with no upgrade value, or with no change,
        // are removed, text-only rows included.
        if (stripNotUpgraded)
        {
            foreach (var stat in new List<StatData>(stats))
            {
                if (stat.To == 0 || stat.From == stat.To)
                {
                    stats.Remove(stat);
                }
            }
        }

        // Trimming keeps the last clampLast rows, as in the spell path.
        if (clampLast > 0)
        {
            if (stats.Count > clampLast)
            {
                stats = stats.GetRange(stats.Count - clampLast, clampLast);
            }
        }

        SetupContainer(statObject, container.gameObject, stats, delegate(UnitInfoStatObject info, int i)
        {
            var data = stats[i];
            info.StatHeader.text = data.Title;
            // The text is built the same way as in the spell path: FromString if set, otherwise
            // the formatted integer, replaced by the base-plus-green-difference form when To is
            // positive.
            info.StatDesc.text = data.FromString ?? string.Format(data.Format, data.From.ToInt().ToString(data.ToStringFormat));
            if (data.To > 0)
            {
                var difference = data.To - data.From;
                info.StatDesc.text = string.Format("{0} <color=green>+{1}</color>", string.Format(data.Format, data.From.ToInt().ToString(data.ToStringFormat)), string.Format(data.Format, difference.ToInt().ToString(data.ToStringFormat)));
            }
            if (info.ResourceImage != null)
            {
                info.ResourceImage.sprite = UIManager.GetHackSpriteByName(data.Icon);
            }

            // Force color to yellow
            info.StatHeader.color = Color.yellow;
            // Description text is always white here, whether or not the row is upgraded.
            info.StatDesc.color = Color.white;

            if (callback != null)
            {
                 // The caller's hook runs after the row's text, icon and colours are set.
                 callback(info.gameObject, i);
            }
        });
    }

    /// <summary>
    /// Fans a list of UI elements outward from center in a shallow arc: the middle element (odd
    /// counts) sits highest, items at step k sit xSpacing × k to each side, lower by a fraction of
    /// yMax and tilted by k × angleIncrements. Example with 5 items: item 2 is at the centre, items
    /// 1 and 3 are one step out, items 0 and 4 two steps out.
    /// </summary>
    public static void SpreadOut(List<Transform> objectsToSpread, Vector3 center, float xSpacing, float yMax, float ySpacing, float angleIncrements, bool overrideWithYSpacing = false)
    {
        int startingIndex = 0;

        // Radiate outwards in both directions from the center point
        float index = 0.5f;

        bool addedCenter = false;

        // With an odd count, the middle element is placed at center and raised by yMax, and the
        // loop starts at step 1 so it is not placed twice. An even count starts at half a step, so
        // the two inner items sit xSpacing / 2 from the centre.
        if (objectsToSpread.Count % 2 == 1)
        {
            index = 1;
            startingIndex = 1;
            Transform middle = objectsToSpread[objectsToSpread.Count / 2];
            middle.GetComponent<RectTransform>().SetPivot(ProtoDialog.PivotPresets.BottomCenter);
            middle.position = new Vector3(center.x, center.y, objectsToSpread[objectsToSpread.Count / 2].transform.position.z);
            middle.GetComponent<RectTransform>().anchoredPosition += new Vector2(0, yMax);
            middle.GetComponent<RectTransform>().SetPivot(ProtoDialog.PivotPresets.MiddleCenter);
            addedCenter = true;
        }

        // Divisor for the height drop. For 5 items: 2 - 1 + 1 + 1 = 3; for 4 items: 2 - 0 + 1 +
        // 0.5 = 3.5.
        float iterations = objectsToSpread.Count / 2 - startingIndex + 1 + index;

        for (int i = startingIndex; i <= objectsToSpread.Count / 2; i++)
        {
            // The right-hand item for this step is at index i + Count / 2; for even counts the
            // last step has none, so the check skips it.
            if (i + (objectsToSpread.Count / 2) < objectsToSpread.Count)
            {
                RectTransform right = objectsToSpread[i + (objectsToSpread.Count / 2)].GetComponent<RectTransform>();
                right.SetPivot(ProtoDialog.PivotPresets.BottomCenter);
                right.position = new Vector3(center.x, center.y, objectsToSpread[i + (objectsToSpread.Count / 2)].transform.position.z);
                right.anchoredPosition += new Vector2(xSpacing * (index), 0);
                right.SetPivot(ProtoDialog.PivotPresets.BottomLeft);
                if (overrideWithYSpacing)
                {
                    right.anchoredPosition += new Vector2(0, yMax - (index * ySpacing));
                }
                else
                {
                    // Height falls in proportion to the step. For 5 items and a given yMax, step 1
                    // gives yMax - yMax × 0/3 = yMax and step 2 gives yMax × 2/3; for 4 items,
                    // step 0.5 gives yMax × 6/7.
                    right.anchoredPosition += new Vector2(0, yMax - (yMax * (((index) - (addedCenter ? 1 : 0))/iterations)));
                }
                // The right side tilts the opposite way to the left: with 10 degrees per step,
                // step 1 gives 350 degrees here and 10 degrees on the left.
                right.localEulerAngles = new Vector3(0, 0, 360 - (index * angleIncrements));
                right.GetComponent<RectTransform>().SetPivot(ProtoDialog.PivotPresets.MiddleCenter);
            }

            int localIndex = i;

            // For even counts the left partner sits one index further left, and once that index
            // passes Count / 2 every item has been placed, so the method returns.
            if (!addedCenter)
            {
                localIndex = i + 1;
                if (localIndex > objectsToSpread.Count / 2)
                {
                    return;
                }
            }
            // The left-hand item is at Count / 2 - localIndex. For 4 items, steps 0.5 and 1.5
            // place items 1 and 0.
            RectTransform left = objectsToSpread[objectsToSpread.Count / 2 - localIndex].GetComponent<RectTransform>();
            left.SetPivot(ProtoDialog.PivotPresets.BottomCenter);
            left.position = new Vector3(center.x, center.y, objectsToSpread[objectsToSpread.Count / 2 - localIndex].transform.position.z);
            left.anchoredPosition += new Vector2(-(xSpacing * (index)), 0);
            left.SetPivot(ProtoDialog.PivotPresets.BottomRight);
            if (overrideWithYSpacing)
            {
                // With overrideWithYSpacing, each step drops by a fixed ySpacing instead of a
                // fraction of yMax.
                left.anchoredPosition += new Vector2(0, yMax - (index * ySpacing));
            }
            else
            {
                left.anchoredPosition += new Vector2(0, yMax - (yMax * (((index) - (addedCenter ? 1 : 0))/iterations)));
            }
            left.localEulerAngles = new Vector3(0, 0, (index) * angleIncrements);
            left.GetComponent<RectTransform>().SetPivot(ProtoDialog.PivotPresets.MiddleCenter);
            // The step advances by one per loop, so offsets, heights and angles grow together.
            index += 1;
        }
    }

    /// <summary>
    /// Converts a world position to coordinates relative to the dialog's pivot. Example: a 1000×500
    /// dialog with pivot (0.5, 0.5) and viewport point (0.75, 0.5) gives (750 - 500, 250 - 250) =
    /// (250, 0). z is cleared to 0.
    /// </summary>
    public static Vector3 PositionFromWorldObjectCameraSpace(Vector3 position, BuilderTerrain terrain, Transform dialog)
    {
        Vector3 stuff = terrain.ActiveCamera.WorldToViewportPoint(position);
        stuff.x *= dialog.GetComponent<RectTransform>().sizeDelta.x;
        stuff.y *= dialog.GetComponent<RectTransform>().sizeDelta.y;
        stuff.x -= dialog.GetComponent<RectTransform>().sizeDelta.x * dialog.GetComponent<RectTransform>().pivot.x;
        stuff.y -= dialog.GetComponent<RectTransform>().sizeDelta.y * dialog.GetComponent<RectTransform>().pivot.y;
        stuff.z = 0;
        return stuff;
    }

    /// <summary>
    /// Screen point of the visual's position plus an offset. Vector3 is a struct, so scaling offset
    /// by self.lossyScale does not change the caller's value; with a scale of 0.5, an offset of (0,
    /// 40) becomes (0, 20).
    /// </summary>
    public static Vector3 PositionOffsetFromWorldObject(Camera camera, RTSBaseObjectVisual worldObject, Transform self, Vector3 offset)
    {
        Vector3 result = WorldToScreenPoint(camera, worldObject.transform.position);

        offset.Scale(self.lossyScale);
        result += offset;

        return result;
    }

    public static Vector3 PositionOffsetFromGameObject(Camera camera, GameObject worldObject, Transform self, Vector3 offset)
    {
        Vector3 result = WorldToScreenPoint(camera, worldObject.transform.position);

        offset.Scale(self.lossyScale);
        result += offset;

        return result;
    }

    public static Vector3 PositionOffsetFromWorldPosition(Camera camera, Vector3 worldPosition, Transform self, Vector3 offset)
    {
        Vector3 result = WorldToScreenPoint(camera, worldPosition);

        offset.Scale(self.lossyScale);
        result += offset;

        return result;
    }

    /// <summary>
    /// Viewport coordinates times the screen size in pixels. Example: viewport (0.5, 0.25) on a
    /// 1920×1080 screen gives (960, 270), and the two-argument constructor leaves z at 0.
    /// </summary>
    public static Vector3 WorldToScreenPoint(Camera camera, Vector3 worldPosition)
    {
        Vector3 result = camera.WorldToViewportPoint(worldPosition);
        return new Vector3(result.x * Screen.width, result.y * Screen.height);
    }

    /// <summary>
    /// The inverse of WorldToScreenPoint for x and y: pixels divided by the screen size. z passes
    /// through unchanged.
    /// </summary>
    public static Vector3 InputPositionToViewportPoint(Vector3 inputPosition)
    {
        return new Vector3(inputPosition.x / Screen.width, inputPosition.y / Screen.height, inputPosition.z);
    }

    /// <summary>
    /// The same behaviour as ActiveButtonColors, for the disabled-state colours.
    /// </summary>
    public static ColorBlock InactiveButtonColors
    {
        get
        {
            if (sInstance != null)
            {
                return sInstance.InactiveButtonColorsInternal;
            }
            else
            {
                DebugUtils.Assert("UIHelpers referenced before it is awakened.  Returning uninitialized colorblock");
                return default(ColorBlock);
            }
        }
    }

    private const int cSecondsPerDay = 24 * 60 * 60; // / 86400 = number of days
    private const int cSecondsPerHour = 60 * 60; // / 3600 = number of hours
    private const int cSecondsPerMinute = 60; // this should be obvious = 1 minute

    /// <summary>
    /// Formats a second count as at most two units, with the lower unit rounded up. The whole-unit
    /// checks also catch values just below the next whole hour or day, which then print a single
    /// unit.
    /// </summary>
    public static string SecondsToTimeString(int seconds)
    {
        // Days:hr
        if (((seconds + 3599) % cSecondsPerDay) < cSecondsPerHour && seconds >= cSecondsPerDay)
        {
            // Reached when seconds is an exact number of days, or within the last hour before the
            // next one. Example: 86400 gives "1d".
            return string.Format("{0}d", seconds / cSecondsPerDay);
        }
        if (seconds >= cSecondsPerDay)
        {
            // The hour remainder is rounded up. Example: 86401 gives 1 day and (1 + 3599) / 3600 =
            // 1, so "1d 1h"; 90000 also gives "1d 1h".
            return string.Format("{0}d {1}h", seconds / cSecondsPerDay, ((seconds % cSecondsPerDay)+3599) / cSecondsPerHour);
        }

        // Hours:min
        if (((seconds + 59) % cSecondsPerHour) < cSecondsPerMinute && seconds >= cSecondsPerHour)
        {
            // An exact number of hours, or the last minute before one, rounds up to the next whole
            // hour. Example: 3600 gives "1h" and 7170 gives (7170 + 3599) / 3600 = 2, so "2h".
            return string.Format("{0}h", (seconds + cSecondsPerHour - 1) / cSecondsPerHour);
        }
        if (seconds >= cSecondsPerHour)
        {
            // Minutes are rounded up. Example: 3661 gives 1 hour and (61 + 59) / 60 = 2, so "1h
            // 2m".
            return string.Format("{0}h {1}m", seconds / cSecondsPerHour, ((seconds % cSecondsPerHour) + 59) / cSecondsPerMinute);
        }

        // Min:sec
        if (seconds % cSecondsPerMinute == 0 && seconds >= cSecondsPerMinute)
        {
            // An exact number of minutes, with the rounding-up division giving the same count: 120
            // gives "2m".
            return string.Format("{0}m", (seconds + cSecondsPerMinute - 1) / cSecondsPerMinute);
        }
        if (seconds >= cSecondsPerMinute)
        {
            // Below an hour and not on a minute boundary, seconds are exact: 125 gives "2m 5s".
            return string.Format("{0}m {1}s", seconds / cSecondsPerMinute, seconds % cSecondsPerMinute);
        }

        // Values under a minute print as plain seconds, and negative input prints "0s".
        if (seconds >= 0)
        {
            return String.Format("{0}s", seconds);
        }
        else
        {
            return "0s";
        }
    }

    /// <summary>
    /// Formats a TimeSpan from its components, rounding the smaller unit up by adding one. Days and
    /// hours print when days are positive, hours and minutes when hours are positive, and so on;
    /// any negative span reaches the final "0s".
    /// </summary>
    public static string ToTimeString(TimeSpan span)
    {
        int days = span.Days;
        int hours = span.Hours;
        int minutes = span.Minutes;
        int seconds = span.Seconds;

        // Days:hr
        if (days > 0 || (hours >= 23 && minutes >= 59))
        {
            if (hours == 0)
            {
                // Whole days print alone: 2 days 0 hours gives "2d".
                return String.Format("{0}d", days);
            }
            else if (hours == 23)
            {
                // 23 hours rounds to the next day: 1 day 23 hours gives "2d", and 0 days 23:59
                // gives "1d".
                return String.Format("{0}d", days + 1);
            }
            else if (hours > 0)
            {
                // Hours are always rounded up by one: 1 day 5 hours 10 minutes gives "1d 6h".
                return String.Format("{0}d {1}h", days, hours + 1);
            }
        }

        // Hours:min
        if (hours > 0 || (minutes >= 59 && seconds >= 59))
        {
            if (minutes == 0)
            {
                return String.Format("{0}h", hours);
            }
            else if (minutes == 59)
            {
                // 59 minutes rounds to the next hour: 2:59 gives "3h", and 0:59:59 gives "1h".
                return String.Format("{0}h", hours + 1);
            }
            else if (minutes > 0)
            {
                // Minutes are rounded up: 2 hours 30 minutes 10 seconds gives "2h 31m".
                return String.Format("{0}h {1}m", hours, minutes + 1);
            }
        }

        // Min:sec
        if (minutes > 0 || (seconds >= 59 && span.Milliseconds >= 999))
        {
            if (seconds == 0)
            {
                return String.Format("{0}m", minutes);
            }
            else if (seconds == 59)
            {
                // 59 seconds rounds to the next minute: 3:59 gives "4m", and 0:00:59.999 gives
                // "1m".
                return String.Format("{0}m", minutes + 1);
            }
            else if (seconds > 0)
            {
                // Seconds are rounded up: 2 minutes 5 seconds gives "2m 6s".
                return String.Format("{0}m {1}s", minutes, seconds + 1);
            }
        }

        // Under a minute the seconds print as-is, without rounding, and a zero or negative second
        // count prints "0s".
        if (seconds > 0)
        {
            return String.Format("{0}s", seconds);
        }
        else
        {
            return "0s";
        }
    }

    /// <summary>
    /// time is milliseconds since the Unix epoch in UTC; it is converted to the device's local time
    /// zone and formatted with the given DateTime format string.
    /// </summary>
    public static string ToDateString(long time, string format)
    {
        return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(time).ToLocalTime().ToString(@format);
    }

    /// <summary>
    /// Describes how long ago pastTime was relative to DateTime.UtcNow, so it should be given a UTC
    /// time. Seconds are ignored, and anything under a minute reads "just now". Non-empty results
    /// end with a trailing space.
    /// </summary>
    public static string PastTimeToString(DateTime pastTime)
    {
        TimeSpan diff = DateTime.UtcNow - pastTime;
        StringBuilder output = new StringBuilder();
        if (diff.Days > 7)
        {
            // Weeks appear only past 7 days: 8 days gives "1w 1d ", while exactly 7 days falls to
            // the next branch and gives "7d ".
            output.Append((diff.Days / 7) + "w " + (diff.Days % 7) + "d ");
        }
        else if (diff.Days > 0)
        {
            output.Append(diff.Days + "d ");
        }

        if (diff.Hours > 0)
        {
            output.Append(diff.Hours + "h ");
        }

        if (diff.Minutes > 0)
        {
            output.Append(diff.Minutes + "m ");
        }

        // Output is empty only when days, hours and minutes are all zero or negative, which is the
        // "just now" case.
        output.Append((output.Length > 0 ? string.Empty : "just now"));
        return output.ToString();
    }

    /// <summary>
    /// Handles a user-info response by closing the connecting dialog, then either reporting an
    /// error or opening the profile tab of the social dialog for the single user returned.
    /// </summary>
    public static void OpenProfile(Response res)
    {
        // The connecting dialog is popped before any branch, so it closes on success and on
        // failure alike.
        UIManager.Instance.PopDialog<ConnectingDialog>();

        var responseData = res.Data as List<object>;
        if (res.IsError)
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, (LocalizedString)"Failed to get user info", (LocalizedString)res.ErrorMessage);
        }
        else if (responseData == null || responseData.Count != 1)
        {
            // Anything other than a list with exactly one entry is treated as a bad response,
            // including an empty list or a payload of another type.
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, (LocalizedString)"Failed to get user info", (LocalizedString)"Bad response from server (user no longer exists?)");
        }
        else
        {
            // The single entry is cast to a string-keyed dictionary; an entry of another type
            // makes this cast throw InvalidCastException.
            var otherUser = ((Dictionary<string, object>)responseData[0]);
            UserInfo info = UserInfo.CreateFrom(otherUser);
            // If a social dialog is already open, the top one is updated in place instead of
            // pushing a second one.
            if (UIManager.Instance.IsDialogOnStack<SocialDialog>())
            {
                UIManager.Instance.GetTopDialog<SocialDialog>().SetupProfile(info);
            }
            else
            {
                UIManager.Instance.PushDialog<SocialDialog>(new SocialDialog.SetupState { Tab = SocialDialog.Tab.Profile, User = info });
            }
        }
    }

    /// <summary>
    /// Same response checks as OpenProfile, but opens the action menu for the other player, copying
    /// the listed UserInfo fields into its setup data.
    /// </summary>
    public static void OpenActionMenu(Response res)
    {
        UIManager.Instance.PopDialog<ConnectingDialog>();

        var responseData = res.Data as List<object>;
        if (res.IsError)
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, (LocalizedString)"Failed to get user info", (LocalizedString)res.ErrorMessage);
        }
        else if (responseData == null || responseData.Count != 1)
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, (LocalizedString)"Failed to get user info", (LocalizedString)"Bad response from server (user no longer exists?)");
        }
        else
        {
            var otherUser = ((Dictionary<string, object>)responseData[0]);
            UserInfo info = UserInfo.CreateFrom(otherUser);
            UIManager.Instance.PushDialog<OtherPlayerActionMenu>(new OtherPlayerActionMenu.OtherUserData
            {
                otherBFID = info.BFID,
                otherUserName = info.Name,
                trophies = info.Trophies,
                patron = info.Patron,
                level = info.Level,
                GuildName = info.Guild,
                mutual = info.Mutual
            });
        }
    }

    /// <summary>
    /// Same checks as OpenProfile. It returns the parsed user, or null after showing the error
    /// message box, so callers must handle null.
    /// </summary>
    public static UserInfo GetProfile(Response res)
    {
        UIManager.Instance.PopDialog<ConnectingDialog>();

        var responseData = res.Data as List<object>;
        if (res.IsError)
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, (LocalizedString)"Failed to get user info", (LocalizedString)res.ErrorMessage);
        }
        else if (responseData == null || responseData.Count != 1)
        {
            UIManager.Instance.ShowMessageBox(MessageBox.ButtonState.CheckOnly, (LocalizedString)"Failed to get user info", (LocalizedString)"Bad response from server (user no longer exists?)");
        }
        else
        {
            var otherUser = ((Dictionary<string, object>)responseData[0]);
            return UserInfo.CreateFrom(otherUser);
        }

        return null;
    }

    /// <summary>
    /// Progress through the current rank as a 0–1 fraction. The rank pair is found from
    /// sim.PlayerXp, but progress is measured with the xp argument. Example: current rank needs
    /// 100, next needs 300 and xp is 200, so (200 - 100) / 200 = 0.5. At the top rank it returns 1,
    /// and with no sim it returns 0.
    /// </summary>
    public static float GetRankSliderValue(RTSBuilderSim sim, int xp)
    {
        if (sim == null)
        {
            return 0;
        }

        ProtoPlayerRank currentRank = RTSData.LoadedData.GetPlayerRankForXp(sim.PlayerXp);
        float sliderNormalized = 1.0f;
        ProtoPlayerRank nextRank = RTSData.LoadedData.GetNextPlayerRankForXp(sim.PlayerXp);
        if (nextRank != null)
        {
            int levelXP = xp - currentRank.RequiredXp;
            int xpUntilNextLevel = nextRank.RequiredXp - currentRank.RequiredXp;
            // The float cast keeps the division fractional; integer division would give 0 for any
            // partial progress.
            sliderNormalized = ((float)levelXP) / xpUntilNextLevel;
        }
        return sliderNormalized;
    }

    /// <summary>
    /// Same conversion as PositionFromWorldObjectCameraSpace, but against a canvas RectTransform.
    /// Assigning to a Vector2 drops the viewport depth.
    /// </summary>
    public static Vector2 WorldToCanvasPosition(RectTransform canvas, Camera camera, Vector3 position)
    {
        Vector2 stuff = camera.WorldToViewportPoint(position);
        stuff.x *= canvas.sizeDelta.x;
        stuff.y *= canvas.sizeDelta.y;
        stuff.x -= canvas.sizeDelta.x * canvas.pivot.x;
        stuff.y -= canvas.sizeDelta.y * canvas.pivot.y;
        return stuff;
    }

    /// <summary>
    /// The size is scaled by lossyScale to screen pixels. x adds anchoredPosition to the world
    /// position; y is flipped against Screen.height, so it counts down from the top edge.
    /// </summary>
    public static Rect RectTransformToScreenSpace(RectTransform transform)
    {
        Vector2 size = Vector2.Scale(transform.rect.size, transform.lossyScale);
        float x = transform.position.x + transform.anchoredPosition.x;
        float y = Screen.height - transform.position.y - transform.anchoredPosition.y;
        return new Rect(x, y, size.x, size.y);
    }

    /// <summary>
    /// Formats seconds as m:ss with two-digit seconds. Example: 125 gives "2:05" and 45 gives
    /// "0:45". Minutes are not split into hours, so 3725 gives "62:05".
    /// </summary>
    public static string GetTimeRemaining(int seconds)
    {
        int minutes = seconds / cSecondsPerMinute;
        int balanceSeconds = seconds - minutes * cSecondsPerMinute;

        return (minutes >= 1) ? String.Format("{0}:{1:D2}", minutes, balanceSeconds) : String.Format("0:{0:D2}", balanceSeconds);
    }

    /// <summary>
    /// The error line the builder sim reports when the headquarters must be upgraded first (e.g.
    /// to clear an expansion). Callers use it to tell that case from the errors they show.
    /// </summary>
    public static string GetHQUpgradeLine()
    {
        return ClearExpansionCommand.cPlayerRankNotSufficient;
    }

    /// <summary>
    /// Binds data to the children of container: existing children are reused in order, missing ones
    /// are created from prefab, and surplus ones are hidden but never destroyed. Example: 3
    /// children and 5 items reuse children 0–2 and create 3–4; 5 children and 2 items show 2 and
    /// hide 3.
    /// </summary>
    public static void SetupContainer<T>(GameObject prefab, GameObject container, IList data, System.Action<T, int> setupCallback) where T : MonoBehaviour
    {
        int originalChildCount = container.transform.childCount;
        // The loop runs to the larger of the data count and the original child count, so every
        // surplus child is visited and hidden.
        for (int i = 0, index = Math.Max(data.Count, originalChildCount); i < index; ++i)
        {
            if (i < data.Count)
            {
                GameObject go;
                if (i < originalChildCount)
                {
                    go = container.transform.GetChild(i).gameObject;
                }
                else
                {
                    // New instances are appended as the last child, so GetChild(i) on a later call
                    // finds them at the same index. SetParent with false keeps the prefab's local
                    // layout instead of its world position.
                    go = GameObject.Instantiate(prefab);
                    go.transform.SetParent(container.transform, false);
                }
                var dataContainer = go.GetComponent<T>();
                // The callback runs only when the object has a component of type T; an object
                // without one is still activated, but without data.
                if (dataContainer != null && setupCallback != null)
                {
                    setupCallback(dataContainer, i);
                }
                // Scale is reset after the callback and before activation, which also covers scale
                // changes made by reparenting.
                go.transform.localScale = Vector3.one;
                go.gameObject.SetActive(true);
            }
            else
            {
                var child = container.transform.GetChild(i);
                child.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Parses the first six characters as two hex digits each for red, green and blue, with alpha
    /// fixed at 255: "FF8000" gives (255, 128, 0). A leading '#' is not skipped, extra characters
    /// after six are ignored, and fewer than six characters make Substring throw.
    /// </summary>
    public static Color HexToColor(string hex)
    {
        byte r = byte.Parse(hex.Substring(0, 2), NumberStyles.HexNumber);
        byte g = byte.Parse(hex.Substring(2, 2), NumberStyles.HexNumber);
        byte b = byte.Parse(hex.Substring(4, 2), NumberStyles.HexNumber);
        return new Color32(r, g, b, 255);
    }

    /// <summary>
    /// Sets the sprite by name through UIManager, then applies the anchor and pivot presets, which
    /// default to middle-left.
    /// </summary>
    public static void SetGodImage(Image image, string path, ProtoDialog.AnchorPresets anchor = ProtoDialog.AnchorPresets.MiddleLeft, ProtoDialog.PivotPresets pivot = ProtoDialog.PivotPresets.MiddleLeft)
    {
        image.sprite = UIManager.GetHackSpriteByName(path);
        RectTransform rect = image.GetComponent<RectTransform>();
        rect.SetAnchor(anchor);
        rect.SetPivot(pivot);
    }

    /// <summary>
    /// Reads the value as a long and narrows it to int. The cast has no range check, so under C#'s
    /// default unchecked arithmetic, values outside the int range wrap.
    /// </summary>
    public static bool AttemptToGetIntFromDictionary(Dictionary<string, object> data, string key, ref int value, bool logError)
    {
        long longValue = 0;
        if (AttemptToGetLongFromDictionary(data, key, ref longValue, logError))
        {
            value = (int)longValue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns false at once, without logging, when T is not an enum.
    /// </summary>
    public static bool AttemptToGetEnumFromDictionary<T>(Dictionary<string, object> data, string key, ref T value, bool logError) where T : struct, IConvertible
    {
        if (!typeof(T).IsEnum)
        {
            return false;
        }

        long longValue = 0;
        if (AttemptToGetLongFromDictionary(data, key, ref longValue, logError))
        {
            // The long is narrowed to int, boxed and unboxed as T. Unboxing an int to an enum type
            // needs an int-backed enum; any other underlying type throws InvalidCastException.
            value = (T)(object)(int)longValue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Requires the stored value to be usable as a long through TryGetValueAsByRef; the int and
    /// enum readers go through this method.
    /// </summary>
    public static bool AttemptToGetLongFromDictionary(Dictionary<string, object> data, string key, ref long value, bool logError)
    {
        return AttemptToGetGenericFromDictionary<long>(data, key, ref value, logError);
    }

    public static bool AttemptToGetStringFromDictionary(Dictionary<string, object> data, string key, ref string value, bool logError)
    {
        return AttemptToGetGenericFromDictionary<string>(data, key, ref value, logError);
    }

    public static bool AttemptToGetBoolFromDictionary(Dictionary<string, object> data, string key, ref bool value, bool logError)
    {
        return AttemptToGetGenericFromDictionary<bool>(data, key, ref value, logError);
    }

    public static bool AttemptToGetDictionaryFromDictionary(Dictionary<string, object> data, string key, ref Dictionary<string, object> value, bool logError)
    {
        return AttemptToGetGenericFromDictionary(data, key, ref value, logError);
    }

    /// <summary>
    /// Shared by every typed reader: a null dictionary counts as a miss, and each miss is logged
    /// only when logError is set.
    /// </summary>
    private static bool AttemptToGetGenericFromDictionary<T>(Dictionary<string, object> data, string key, ref T value, bool logError)
    {
        // The data != null check comes first, so TryGetValueAsByRef is never called on a null
        // dictionary.
        if (data != null && data.TryGetValueAsByRef(key, ref value))
        {
            return true;
        }

        if (logError) { LogMissingDictionaryValue(data, key); }
        return false;
    }

    /// <summary>
    /// Reports a miss through BFDebug.Assert; a null dictionary gets a separate message that
    /// carries the key only.
    /// </summary>
    private static void LogMissingDictionaryValue(Dictionary<string, object> data, string key)
    {
        if (data == null)
        {
            BFDebug.Assert("Looking for key ({0}) in null dictionary", key);
            return;
        }
        // The whole dictionary is serialized into the message, so a large payload makes a long log
        // entry.
        BFDebug.Assert("Key ({0}) does not exist or is in the wrong format.\n{1}", key, MiniJSON.Json.Serialize(data, false));
    }

}
