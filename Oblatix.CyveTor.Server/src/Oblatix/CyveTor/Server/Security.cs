/*
 * Holds a process-wide Triple DES key and IV and uses them to turn UTF-8 text into Base64
 * ciphertext and back. It also builds error messages that name a timeline's owner, device and
 * schema type. SetKey and SetIv must both run before Encrypt or Decrypt, which otherwise throw
 * InvalidOperationException. Each later call replaces the value for all callers.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server;

static class TripleDesCipher
{
	/// <summary>
	/// Each provider stays null until its setter runs, which is what EnsureInitialized checks.
	/// </summary>
	private static Func<byte[]> keyProvider;
	private static Func<byte[]> ivProvider;

	/// <summary>
	/// The holder keeps the caller's array itself, not a copy, so later changes to that array show
	/// through the provider.
	/// </summary>
	private sealed class KeyHolder
	{
		public byte[] Key;

		public KeyHolder()
		{
		}

		internal byte[] GetKey()
		{
			return Key;
		}
	}

	private sealed class IvHolder
	{
		public byte[] Iv;

		public IvHolder()
		{
		}

		internal byte[] GetIv()
		{
			return Iv;
		}
	}

	internal static void SetKey(byte[] key)
	{
		KeyHolder holder = new KeyHolder();
		holder.Key = key;
		keyProvider = new Func<byte[]>(holder.GetKey);
	}

	internal static void SetIv(byte[] iv)
	{
		IvHolder holder = new IvHolder();
		holder.Iv = iv;
		ivProvider = new Func<byte[]>(holder.GetIv);
	}

	/// <summary>
	/// The final block is padded, so for example 5 UTF-8 bytes give 8 cipher bytes and then 12
	/// Base64 characters.
	/// </summary>
	internal static string Encrypt(string text)
	{
		EnsureInitialized();
		using (TripleDES tripleDes = TripleDES.Create())
		using (ICryptoTransform encryptor = tripleDes.CreateEncryptor(keyProvider(), ivProvider()))
		{
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			byte[] encrypted = encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
			return Convert.ToBase64String(encrypted);
		}
	}

	/// <summary>
	/// Input must be Base64, or FromBase64String throws FormatException before any decryption.
	/// </summary>
	internal static string Decrypt(string text)
	{
		EnsureInitialized();
		using (TripleDES tripleDes = TripleDES.Create())
		using (ICryptoTransform decryptor = tripleDes.CreateDecryptor(keyProvider(), ivProvider()))
		{
			byte[] bytes = Convert.FromBase64String(text);
			byte[] decrypted = decryptor.TransformFinalBlock(bytes, 0, bytes.Length);
			return Encoding.UTF8.GetString(decrypted);
		}
	}

	private static void EnsureInitialized()
	{
		if (keyProvider == null || ivProvider == null)
		{
			throw new InvalidOperationException(TextResources.LookupString(5912));
		}
	}
}
namespace Oblatix.CyveTor.Server
{
	public class ErrorHelper
	{
		private readonly Oblatix.CyveTor.Shared.Timelines.ITimelineService _timelineService;

		private readonly Oblatix.CyveTor.Shared.Users.IUserDatabase _userDatabase;

		public ErrorHelper(Oblatix.CyveTor.Shared.Timelines.ITimelineService timelineService, Oblatix.CyveTor.Shared.Users.IUserDatabase userDatabase)
		{
			this._timelineService = timelineService;
			this._userDatabase = userDatabase;
		}

		/// <summary>
		/// If the lookup returns nothing, the message falls back to the key alone. The exception is
		/// formatted via ToString, so its stack trace is included.
		/// </summary>
		public async System.Threading.Tasks.Task<string> CreateTimelineErrorMessageAsync(System.Exception ex, string timelineKey, System.Threading.CancellationToken cancellationToken)
		{
			System.Tuple<string, string, string, string> timelineDetails = await this.GetTimelineDetailsAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			if (timelineDetails == null)
			{
				return string.Format("Error on timeline {0}. {1}", timelineKey, ex);
			}
			return string.Format("Error on timeline {0}, {1}, {2}, {3}. {4}", new object[] { timelineDetails.Item1, timelineDetails.Item2, timelineDetails.Item3, timelineDetails.Item4, ex });
		}

		/// <summary>
		/// Returns null both for a missing timeline and for any exception, which is logged rather
		/// than rethrown, so a failed lookup never stops the message.
		/// </summary>
		private async System.Threading.Tasks.Task<System.Tuple<string, string, string, string>> GetTimelineDetailsAsync(string timelineKey, System.Threading.CancellationToken cancellationToken)
		{
			System.Tuple<string, string, string, string> timelineDetails;
			try
			{
				Oblatix.CyveTor.Shared.Timelines.Timeline timeline = await this._timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
				if (timeline == null)
				{
					timelineDetails = null;
				}
				else
				{
					// SingleOrDefault gives null for no match, shown as an empty name. More than
					// one match throws and lands in the catch.
					Oblatix.CyveTor.Shared.Users.ServerUser serverUser = (await Oblatix.CyveTor.Shared.Users.IUserDatabaseExtensions.GetUsersAsync(this._userDatabase, cancellationToken, new int[] { timeline.OwnerId }).ConfigureAwait(false)).SingleOrDefault<Oblatix.CyveTor.Shared.Users.ServerUser>();
					timelineDetails = System.Tuple.Create<string, string, string, string>(timelineKey, (serverUser == null) ? "" : serverUser.DisplayName, timeline.GetDeviceDisplayName(null), timeline.Schema.Type.Name);
				}
			}
			catch (System.Exception ex)
			{
				Oblatix.CyveTor.Shared.Logging.ApplicationLog.WriteError(ex);
				timelineDetails = null;
			}
			return timelineDetails;
		}
	}
}
