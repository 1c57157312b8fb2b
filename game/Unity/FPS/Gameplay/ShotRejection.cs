/*
 * Lists the reasons a shot can be turned down; None comes first, so a default value means no
 * rejection.
 */
using FishNet.Broadcast;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Transporting;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    public enum ShotRejection { None, Frozen, InvalidInput, Charge, Definition, Origin, Wall, Sequence, ChargeTime, FireRate, Ammo, Inventory }
}
