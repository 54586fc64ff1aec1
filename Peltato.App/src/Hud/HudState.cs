namespace Peltato.App.Hud;

/// <summary>What the floating pill tells the user.</summary>
public enum HudState
{
    Listening,
    Transcribing,
    Error,
    SignInRequired,
}

/// <summary>Which kind of hold the pill is showing; it picks the pill's colour.</summary>
public enum HudFlavor
{
    Plain,
    ToolUse,
    CustomCommand,
}
