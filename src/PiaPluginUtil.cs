/*
 * An empty logging hook; calls to it are dropped unless DEVELOPMENT_BUILD is defined.
 */
using System.Diagnostics;
using UnityEngine;

public class PiaPluginUtil : MonoBehaviour
{
    [Conditional("DEVELOPMENT_BUILD")]
    public static void UnityLog(string msg)
    {
    }
}
