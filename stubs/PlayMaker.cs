// Stand-in for PlayMaker (PlayMakerFSM, HutongGames.PlayMaker), not PlayMaker itself: an FSM's
// string variables, and SendEvent handing the event on to what the scene registered for it.
using System;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using UnityEngine;

public class PlayMakerFSM : MonoBehaviour
{
    public FsmVariables FsmVariables { get; } = new FsmVariables();
    public Dictionary<string, Action> Events { get; } = new Dictionary<string, Action>();

    public void SendEvent(string eventName)
    {
        if (Events.TryGetValue(eventName, out Action handler)) handler();
    }
}

namespace HutongGames.PlayMaker
{
    public class FsmString
    {
        public string Name { get; set; }
        public string Value { get; set; } = "";
    }

    public class FsmVariables
    {
        public List<FsmString> StringVariables { get; } = new List<FsmString>();
        public FsmString FindFsmString(string name) { return StringVariables.Find(v => v.Name == name); }
    }
}
