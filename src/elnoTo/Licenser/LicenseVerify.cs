namespace elnoTo.License
{
	class LicenseChecker
	{
		public bool ValidateLicense(string name, string signature)
		{
			object[] args = new object[] { name, signature };
			return (bool)DynamicMethodCache.Invoke(1954249, this, args);
		}
	}
}
