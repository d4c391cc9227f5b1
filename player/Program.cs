// The host's part, and no more: the game assembly and the command line go to the player loop, as the Unity player
// loads the game. The game reads its flags itself through Environment.GetCommandLineArgs().
using System;
using UnityEngine;

static class Program
{
    static void Main(string[] args) => Environment.Exit(EnginePlayer.Run(typeof(Cinder.Bootstrap).Assembly, args));
}
