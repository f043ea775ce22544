/*
 * Grades an adapter update from NoChange, the zero default, up to Incompatible.
 */
namespace LorriNix.Installation;

public enum GameAdapterUpdatePolicy
{
 NoChange,
 OptionalUpdate,
 RequiredUpdate,
 Incompatible
}
