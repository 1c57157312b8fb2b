namespace Unity.FPS.Game
{
    /// <summary>How a weapon turns trigger input into shots.</summary>
    public enum WeaponShootType
    {
        /// <summary>One shot per press.</summary>
        Manual,
        /// <summary>Shots repeat while the trigger is held, as fast as DelayBetweenShots allows.</summary>
        Automatic,
        /// <summary>Holding charges (spending ammo); releasing fires with the charge reached.</summary>
        Charge,
    }
}
