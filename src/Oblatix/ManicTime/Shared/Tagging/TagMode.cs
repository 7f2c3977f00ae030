namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>
/// How imported tags are changed; None takes them as they are.
/// </summary>
public enum TagMode
{
    None,
}
