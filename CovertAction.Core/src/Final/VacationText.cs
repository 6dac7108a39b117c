namespace CovertAction.Core.Final
{
    #region Vacation text frames
    ///<summary>Storyboard frame keys for the 'Vacation' photo-caption slide show
    ///(captions, signs, letters and the two hand-overlay frames).</summary>
    public enum VacationText
    {
        // Captions for the four pictures
        LaundromatCaption,
        PoolCaption,
        BeachCaption,
        CasinoCaption,
        // Signs in the pictures
        Archive4,
        Archive3,
        Background,
        // Overlay for the two gangsters
        Hand,
        // Postcard and letter to send to you
        FemaleHand,
        MaleHand,
        // Stolen gangster writing!
        ExtraMan,
        Dude,
        Babe,
        PictureEnd,
        /// <summary>
        /// Not a frame key: its value, 14, counts the keys above it, so it must stay last and new
        /// frames go before it.
        /// </summary>
        Count,
    }
    #endregion
}
