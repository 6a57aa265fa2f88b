using AlvoVik;
using Xunit;

namespace Tests
{
	/// <summary>J2/J3: sign-in through Action.Authenticate against the server stand-in.</summary>
	public class SignInTests
	{
		static void SignIn(TestServer server, string login, string password)
		{
			if (!State.initialized)
				State.Initialize(new System.Collections.Hashtable());
			Action.SetDevServer(server.Url);
			State.SetLogin(login);
			State.SetEncryptedPassword(State.EncryptPassword(password));
			State.AuthenticationFailed = false;
			State.Authenticated = false;
			Action.Authenticate(false);
		}

		[Fact]
		public void StoredPasswordComesBackDecrypted()
		{
			State.SetEncryptedPassword(State.EncryptPassword("s3cret"));
			Assert.Equal("s3cret", State.GetPassword());
		}

		[Fact]
		public void RightPasswordSignsInAndStoresPushHost()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				SignIn(server, "alice", "pw");
				Assert.True(State.Authenticated);
				Assert.Equal("127.0.0.1", Configuration.PushHost);
				Assert.Equal(server.PushPort, Configuration.PushPort);
			}
		}

		[Fact]
		public void WrongPasswordIsBadSignIn()
		{
			using (TestServer server = new TestServer("alice:pw"))
			{
				SignIn(server, "alice", "wrong");
				Assert.False(State.Authenticated);
				Assert.True(State.AuthenticationFailed);
			}
		}
	}
}
