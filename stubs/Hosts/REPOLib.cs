// Stand-in for REPOLib's plug-in: what BepInEx finds when a plug-in depends on "REPOLib".
using BepInEx;

namespace REPOLib;

[BepInPlugin("REPOLib", "REPOLib", "2.1.0")]
public class Plugin : BaseUnityPlugin { }
