/*
 * Kinds of form button; Unknown, being first, is the default value.
 */
namespace Ralvivel.Objects {

    public enum EFormButtonType {
        Unknown,
        Submit,
        Cancel,
        Forward,
    }
}
