// Stands in for the vendor's web API: the encodings its replies use (see Program.cs).
static class GrantCodec { public static string Encode(string s) => s; }
static class VpnKeyCodec { public static string Encode(string s) => s; }
