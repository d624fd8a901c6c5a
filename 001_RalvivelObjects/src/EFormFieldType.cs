/*
 * Kinds of form input; Unknown, being first, is the default value.
 */
namespace Ralvivel.Objects {

    public enum EFormFieldType {
        Unknown,
        Text,
        Password,
        Hidden,
        Options,
    }
}
