namespace SpellBrigadeElements.Core;

/// <summary>What an Air hit did to its target.</summary>
public enum LiftResult
{
    /// <summary>Nothing: no damage, no scale, immune, at the cap, or too soon for a juggle.</summary>
    Ignored,
    /// <summary>Thrown into the air.</summary>
    Lifted,
    /// <summary>Hit again while up: the arc starts over, higher and longer.</summary>
    Juggled,
    /// <summary>The juggle that slams the target down.</summary>
    Slam,
    /// <summary>Could not be lifted; takes the airborne bonus for a while instead.</summary>
    Buffeted,
}
