using System.Text.RegularExpressions;

namespace elnoTo.License
{
	class LicenseChecker
	{
		public bool ValidateLicense(string name, string signature)
		{
			// Only the key's form is checked here: a key for a name, made of letters, digits and the dashes that
			// group them (or a base64 signature). Whether it is a licence is the licence server's decision.
			if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(signature))
				return false;
			string key = signature.Trim();
			// The key is trimmed, then must be 16 to 1024 characters; any other character, an
			// inner space included, fails.
			return key.Length >= 16 && key.Length <= 1024 && Regex.IsMatch(key, "^[A-Za-z0-9+/=-]+$");
		}
	}
}
