namespace Kazoo.Core.Common.ViewModels.Actions
{
    /// <summary>
    /// What can be done with the items chosen in a browse list.
    /// </summary>
    public enum EActions
    {
        EA_PlayNow,
        EA_PlayNext,
        EA_PlayLater,
        EA_AddTo,
        EA_Favourite,
        EA_UnFavourite,
        EA_PinItem,
        EA_ContainerInformation,
        EA_AlbumInformation,
        EA_PlaylistInformation,
        EA_ShowInformation,
        EA_TrackInformation,
        EA_RadioInformation
    }
}
