/*
 * Declares a serializable type holding a single public UID string.
 */
using System;
using Newtonsoft.Json;
using RimWorld;
using UnityEngine;
using UnityEngine.Networking;
using Verse;
using DK_Patches.Helpers;

namespace DK_Patches
{
    [Serializable]
    public class LoginData
    {
        public string UID;
    }
}
