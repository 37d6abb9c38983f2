// Stand-in for the game's shop: store types and items, the infusion inventory (which elements a spell
// can take, rolled), the store manager (offering a store, its cards, a pick and its analytics event),
// and the infusion card with its tooltips and sound.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using Il2CppGeneric = Il2CppSystem.Collections.Generic;
using Object = UnityEngine.Object;

/// <summary>
/// Store requests are queued, and the next queued store opens only while no panel is active; store
/// types other than Infusion are dropped. The factory reuses one generator and rebinds it to the
/// local player's stats each time. It offers the unlocked core elements that ElementCombiner can
/// combine with the spell's current element, then removes random ones until at most offerCount (3
/// by default) remain. Cards are reused or instantiated from cardPrefab, and any extra cards are
/// hidden. ChooseItem records the analytics event before the infusion is applied and the sound
/// plays, then it closes the panel and opens the next queued store.
/// </summary>
public enum StoreType
{
    Infusion = 1,
}

/// <summary>Anything a store sells.</summary>
public class StoreItem : Il2CppSystem.Object
{
}

/// <summary>An item's shop settings.</summary>
public class StoreItemConfiguration : ScriptableObject
{
}

/// <summary>An infusion of an element, with its card's title and description entries.</summary>
public class SpellInfusionItem : StoreItem
{
    public ElementType _Element_k__BackingField;

    public SpellInfusionItem(string titleEntry, string descriptionEntry, ElementType element, StoreItemConfiguration configuration)
    {
        TitleEntry = titleEntry;
        DescriptionEntry = descriptionEntry;
        _Element_k__BackingField = element;
        Configuration = configuration;
    }

    public string TitleEntry { get; }
    public string DescriptionEntry { get; }
    public ElementType Element => _Element_k__BackingField;
    public StoreItemConfiguration Configuration { get; }
}

/// <summary>What a card is told about the spell it is offered for.</summary>
public abstract class IProvideSpellInformation : Il2CppSystem.Object
{
    public abstract SpellType GetSpellType();
    public abstract ElementType GetSpellElement();
    /// <summary>The element the spell would get with this one added.</summary>
    public abstract ElementType GetInfusionResult(ElementType element);
}

/// <summary>The infusion store of one spell: the unlocked singles that combine with its element, a few rolled.</summary>
public class InfusionInventoryGenerator : IProvideSpellInformation
{
    public PlayerStats PlayerStats;
    public StoreItemConfiguration configuration;
    public int offerCount = 3;
    public Il2CppGeneric.HashSet<ElementType> unlockedElements = new();
    private SpellType _spell;

    public InfusionInventoryGenerator()
    {
        foreach (var element in ElementCombiner.CoreElements) unlockedElements.Add(element);
    }

    public void SetSpell(SpellType spell) => _spell = spell;

    public Il2CppGeneric.List<StoreItem> GenerateInventory() => GetAllPossibleInfusionItems(_spell);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsUnlocked(ElementType element) => unlockedElements.Contains(element);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Il2CppGeneric.List<StoreItem> GetAllPossibleInfusionItems(SpellType spell)
    {
        var current = PlayerStats == null ? ElementType.None : PlayerStats.GetElement(spell);
        var offered = new System.Collections.Generic.List<ElementType>();
        foreach (var single in ElementCombiner.CoreElements)
        {
            if (!IsUnlocked(single)) continue;
            var result = current == ElementType.None ? ElementCombiner.Combine(single) : ElementCombiner.Combine(current, single);
            if (result.HasValue) offered.Add(single);
        }
        while (offered.Count > offerCount) offered.RemoveAt((int)Random.Range(0f, offered.Count - 0.001f));
        var items = new Il2CppGeneric.List<StoreItem>();
        foreach (var element in offered)
            items.Add(new SpellInfusionItem("Element_" + (int)element, "Infusion_" + (int)current + "_" + (int)element, element, configuration));
        return items;
    }

    public override SpellType GetSpellType() => _spell;

    public override ElementType GetSpellElement() => PlayerStats == null ? ElementType.None : PlayerStats.GetElement(_spell);

    public override ElementType GetInfusionResult(ElementType element)
        => PlayerStats == null ? element : PlayerStats.GetInfusedElement(GetSpellElement(), element);
}

/// <summary>Makes the stores' inventory generators.</summary>
public class StoreInventoryGeneratorFactory : Il2CppSystem.Object
{
    public StoreItemConfiguration infusionItemConfiguration;
    private InfusionInventoryGenerator _infusion;

    /// <summary>The infusion generator, on the local player's stats.</summary>
    public InfusionInventoryGenerator GetOrCreateInfusionStoreInventoryGenerator()
    {
        _infusion ??= new InfusionInventoryGenerator { configuration = infusionItemConfiguration };
        var manager = GameplayPlayerManager.Instance;
        _infusion.PlayerStats = manager == null ? null : manager.LocalIdentity?.stats;
        return _infusion;
    }
}

/// <summary>Offers stores one after another: the open one's cards, and the pick.</summary>
public class StoreManager : NetworkSingleton<StoreManager>
{
    public StoreInventoryGeneratorFactory storeInventoryGeneratorFactory = new();
    public Il2CppGeneric.List<StoreType> storesQueue = new();
    public bool IsShopPanelActive;
    public GameObject shopPanel;
    public SpellInfusionCard cardPrefab;
    public Il2CppGeneric.List<SpellInfusionCard> cards = new();
    public Il2CppGeneric.List<StoreItem> offeredItems = new();
    public StoreCardSoundPlayer soundPlayer;
    public string lastStoreEvent;

    // The analytics name of each element the game has.
    private static readonly Il2CppGeneric.Dictionary<ElementType, string> AnalyticsNames = new();

    static StoreManager()
    {
        foreach (var element in ElementCombiner.GameElements)
            AnalyticsNames.Add(element, element == ElementType.None ? "none" : element.ToString().ToLowerInvariant());
    }

    public void OfferStoreToAllPlayers(StoreType storeType)
    {
        storesQueue.Add(storeType);
        if (!IsShopPanelActive) OpenNextStore();
    }

    private void OpenNextStore()
    {
        while (storesQueue.Count > 0 && !IsShopPanelActive)
        {
            var type = storesQueue[0];
            storesQueue.RemoveAt(0);
            if (type != StoreType.Infusion) continue;   // only the infusion store is stood in for
            var generator = storeInventoryGeneratorFactory.GetOrCreateInfusionStoreInventoryGenerator();
            offeredItems = generator.GenerateInventory();
            if (shopPanel != null) shopPanel.SetActive(true);
            IsShopPanelActive = true;
            for (int i = 0; i < offeredItems.Count; i++)
            {
                if (i >= cards.Count && cardPrefab != null)
                    cards.Add(Object.Instantiate(cardPrefab, shopPanel == null ? null : shopPanel.transform));
                if (i >= cards.Count) break;
                cards[i].gameObject.SetActive(true);
                cards[i].Setup(offeredItems[i], i, generator);
            }
            for (int i = offeredItems.Count; i < cards.Count; i++) cards[i].gameObject.SetActive(false);
        }
    }

    /// <summary>Picks an offered item: it is logged first, then applied, and the store closes.</summary>
    public void ChooseItem(int index)
    {
        if (!IsShopPanelActive || index < 0 || index >= offeredItems.Count) return;
        var item = offeredItems[index];
        LogStoreEvent(offeredItems, item);
        var infusion = item.TryCast<SpellInfusionItem>();
        if (infusion != null)
        {
            var improvements = NetworkSingleton<ImprovementsManager>.Instance;
            if (improvements != null) improvements.AddSpellInfusion(storeInventoryGeneratorFactory.GetOrCreateInfusionStoreInventoryGenerator().GetSpellType(), infusion.Element);
            if (soundPlayer != null) soundPlayer.PlayInfusionChosenSound(infusion.Element);
        }
        IsShopPanelActive = false;
        if (shopPanel != null) shopPanel.SetActive(false);
        OpenNextStore();
    }

    /// <summary>The analytics event of a pick. An element the game has no name for has no entry, and the lookup throws.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LogStoreEvent(Il2CppGeneric.List<StoreItem> offeredItems, StoreItem item)
    {
        var offered = new System.Collections.Generic.List<string>();
        foreach (var each in offeredItems) offered.Add(Name(each));
        lastStoreEvent = "store_pick offered=" + string.Join(",", offered) + " picked=" + Name(item);
    }

    private static string Name(StoreItem item)
    {
        var infusion = item?.TryCast<SpellInfusionItem>();
        return infusion == null ? "item" : AnalyticsNames[infusion.Element];
    }
}

/// <summary>A store card offering an infusion: its texts, colours, the spell's frame and the element's tooltip.</summary>
public class SpellInfusionCard : MonoBehaviour
{
    public LocalizeStringEvent localizedTitle;
    public LocalizeStringEvent localizedDescription;
    public TMP_Text fusionText;
    public Image panelLines;
    public Image panelHighlight;
    public Image panelBottomHighlight;
    public SpellFrameVisualizer spellFrameVisualizer;
    public StoreCardTooltipsPanel tooltipsPanel;
    public ThemeResource theme;
    public SpellType Spell;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(StoreItem item, int index, IProvideSpellInformation spellInformation)
    {
        var infusion = item?.TryCast<SpellInfusionItem>();
        if (infusion == null || spellInformation == null) return;
        Spell = spellInformation.GetSpellType();
        var element = infusion.Element;
        var current = spellInformation.GetSpellElement();
        if (localizedTitle != null) { localizedTitle.SetTable("Elements"); localizedTitle.SetEntry(infusion.TitleEntry); }
        if (localizedDescription != null) { localizedDescription.SetTable("Store"); localizedDescription.SetEntry(infusion.DescriptionEntry); }
        var colour = theme == null ? Color.white : theme.GetElementColor(element);
        foreach (var image in new[] { panelLines, panelHighlight, panelBottomHighlight })
            if (image != null) image.color = new Color(colour.r, colour.g, colour.b, image.color.a);
        if (fusionText != null)
        {
            string name = GetLocalizedElementName(element);
            fusionText.text = current == ElementType.None ? name : GetLocalizedElementName(current) + " + " + name;
            fusionText.color = new Color(colour.r, colour.g, colour.b, fusionText.color.a);
        }
        if (spellFrameVisualizer != null)
        {
            var config = SpellConfiguration.Find(Spell);
            var result = spellInformation.GetInfusionResult(element);
            spellFrameVisualizer.Visualize(result, config == null || config.IconContainer == null ? null : config.IconContainer.GetIcon(result));
        }
        if (tooltipsPanel != null)
        {
            tooltipsPanel.Clear();
            tooltipsPanel.AddElementTooltip(element);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetLocalizedElementName(ElementType element) => GameText.ElementName(element);
}

/// <summary>The tooltips beside a card: a line for each element it names.</summary>
public class StoreCardTooltipsPanel : MonoBehaviour
{
    public TMP_Text text;

    public void Clear()
    {
        if (text != null) text.text = "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddElementTooltip(ElementType element)
    {
        if (text != null) text.text += (text.text.Length > 0 ? "\n" : "") + GameText.ElementName(element);
    }
}

/// <summary>The store's sounds.</summary>
public class StoreCardSoundPlayer : MonoBehaviour
{
    public string lastPlayed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayInfusionChosenSound(ElementType element) => lastPlayed = "Store/InfusionChosen/" + element;
}
