// Stand-in for the Facebook Graph's profile pictures (host graph.facebook.com, <user id>/picture), which the Graph's
// answers point at: the users have no uploaded pictures here, each gets a plain square PNG in a colour of its own.
using System.Linq;
using System.Text.RegularExpressions;

namespace Server
{
	public class GraphPictureService : Service
	{
		public override string[] Hosts { get { return new[] { "graph.facebook.com" }; } }

		public override void Handle(Exchange x)
		{
			Match m = Regex.Match(x.Path, @"^([^/]+)/picture$");
			if (!m.Success) { x.Answer(404, "{\"error\":{\"message\":\"Unknown path components\"}}"); return; }
			int hash = m.Groups[1].Value.Aggregate(17, (h, c) => h * 31 + c);
			x.Status = 200;
			x.ContentType = "image/png";
			x.Reply = QuaravelService.Png(int.Parse(x.Param("width") ?? "50"), (byte)hash, (byte)(hash >> 8), (byte)(hash >> 16));
		}
	}
}
