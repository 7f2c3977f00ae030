/// <summary>
/// Returns a string from the resource table at a fixed index.
/// </summary>
internal class ValueProvider
{
    public string GetValue()
    {
        return ResourceStrings.ywo(22059);
    }
}
