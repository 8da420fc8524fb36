using BepInEx.Configuration;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Exuvia
{
}
