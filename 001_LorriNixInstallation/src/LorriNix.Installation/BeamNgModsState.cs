/*
 * Lists the BeamNG mod states; Unknown is zero, so it is the default value.
 */
namespace LorriNix.Installation;

public enum BeamNgModsState 
{ 
    Unknown, 
    On, 
    OffAfterUpdate, 
    OffAtNextStart, 
    LorriNixModOff 
}
