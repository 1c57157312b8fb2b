/*
 * Declares the training preset choices and a FishNet broadcast payload that carries one snapshot
 * of server performance figures.
 */
using FishNet.Broadcast;
using FishNet.Managing;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.FPS.Gameplay
{
    public enum TrainingPreset { FreePlay, Shooting, Goalkeeping, AerialPractice, Combat }

    public struct ServerPerformanceSample : IBroadcast { public float FrameMilliseconds; public int TickRate; public int Connections; public long ManagedMegabytes; }
}
