// Stand-in for the game engine's entity type loading: the client part of an entity type, whose behaviour list mods may change in AssetsFinalize before clients create entities.
using Newtonsoft.Json.Linq;

namespace GameHost
{
	public partial class GameHost
	{
		/// <summary>The type JSON's client part: its "behaviors" as JSON objects, as the game keeps them.</summary>
		static EntityClientProperties ClientProperties(JObject type)
			=> new EntityClientProperties { BehaviorsAsJsonObj = (type["client"]?["behaviors"] as JArray ?? new JArray()).Select(b => new JsonObject(b)).ToArray() };
	}
}
