/*
 * Input kinds a recipe accepts; None is the default zero value.
 */
namespace Maps.Avizo2D.Plugin.Interoperability
{
    public enum InputType
    {
        None,
        Single,
        Multiple
    }
}
