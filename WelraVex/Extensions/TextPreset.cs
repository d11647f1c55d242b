
/*
 * A preset holding a display name and argument text, both set only at initialization.
 */
namespace WelraVex.Extensions;

internal class TextPreset : IPreset
{
    public string Name { get; init; }
    public string Args { get; init; }
}
