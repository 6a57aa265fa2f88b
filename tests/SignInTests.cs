using AlvoVik;
using Xunit;

namespace Tests
{
	/// <summary>J2: the password kept for later sign-ins.</summary>
	public class SignInTests
	{
		[Fact]
		public void StoredPasswordComesBackDecrypted()
		{
			State.SetEncryptedPassword(State.EncryptPassword("s3cret"));
			Assert.Equal("s3cret", State.GetPassword());
		}
	}
}
