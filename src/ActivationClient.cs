/*
 * Exposes five permission switches on the licensing client, each backed by one bit of the shared
 * Checks flag set, plus validation and disposal. Every getter calls RunValidation first and then
 * tests its bit. Every setter throws while CanModify is false; otherwise it sets or clears only
 * its own bit, so the other flags keep their values. TryValidate checks EventName, then Channel
 * and Data, before passing the object and its Data to HashUtil.Verify. Dispose runs a fixed chain
 * of teardown calls unless Result is still Pending.
 */
using System;

namespace App.Licensing
{
	internal sealed partial class ActivationClient
	{
		/// <summary>
		/// The AllowWrite, AllowExecute, AllowDelete, AllowShare and AllowExport properties below
		/// follow the same pattern as this one, each with its own CheckKind bit.
		/// </summary>
		public bool AllowRead
		{
			get
			{
				// RunValidation runs on every read, before the bit is tested, so each query goes
				// through it first.
				bool e = RunValidation();
				// Returns true whenever the Read bit is set, whatever other bits Checks holds.
				return (this.Checks & CheckKind.Read) != 0;
			}
			set
			{
				// The CanModify guard runs before Checks is touched, so a refused assignment
				// throws and leaves every flag unchanged.
				bool flag = !this.CanModify;
				if (flag)
				{
					throw new InvalidOperationException(MessageCatalog.GetString(5155));
				}
				bool flag2 = value;
				if (flag2)
				{
					// OR-ing sets the bit and is idempotent: assigning true twice leaves Checks
					// the same.
					this.Checks |= CheckKind.Read;
				}
				else
				{
					// Clearing ANDs Checks with a mask that names every listed flag except Read.
					// For example, Read|Write becomes Write, and Read alone becomes zero.
					this.Checks &= (CheckKind.Flag00 | CheckKind.Write | CheckKind.Flag03 | CheckKind.Flag04 | CheckKind.Flag05 | CheckKind.Flag06 | CheckKind.Flag07 | CheckKind.Flag08 | CheckKind.Flag09 | CheckKind.Flag10 | CheckKind.Flag11 | CheckKind.Execute | CheckKind.Flag13 | CheckKind.Flag14 | CheckKind.Flag15 | CheckKind.Flag16 | CheckKind.Delete | CheckKind.Share | CheckKind.Flag19 | CheckKind.Flag20 | CheckKind.Export | CheckKind.Flag22 | CheckKind.Flag23 | CheckKind.Print | CheckKind.Flag25 | CheckKind.Flag26 | CheckKind.Flag27 | CheckKind.Flag28 | CheckKind.Flag29 | CheckKind.Flag30 | CheckKind.Flag31);
				}
			}
		}

		public bool AllowWrite
		{
			get
			{
				bool e = RunValidation();
				return (this.Checks & CheckKind.Write) != 0;
			}
			set
			{
				bool flag = !this.CanModify;
				if (flag)
				{
					throw new InvalidOperationException(MessageCatalog.GetString(5155));
				}
				bool flag2 = value;
				if (flag2)
				{
					this.Checks |= CheckKind.Write;
				}
				else
				{
					// This mask omits only Write, so Read|Write|Execute becomes Read|Execute.
					this.Checks &= (CheckKind.Flag00 | CheckKind.Read | CheckKind.Flag03 | CheckKind.Flag04 | CheckKind.Flag05 | CheckKind.Flag06 | CheckKind.Flag07 | CheckKind.Flag08 | CheckKind.Flag09 | CheckKind.Flag10 | CheckKind.Flag11 | CheckKind.Execute | CheckKind.Flag13 | CheckKind.Flag14 | CheckKind.Flag15 | CheckKind.Flag16 | CheckKind.Delete | CheckKind.Share | CheckKind.Flag19 | CheckKind.Flag20 | CheckKind.Export | CheckKind.Flag22 | CheckKind.Flag23 | CheckKind.Print | CheckKind.Flag25 | CheckKind.Flag26 | CheckKind.Flag27 | CheckKind.Flag28 | CheckKind.Flag29 | CheckKind.Flag30 | CheckKind.Flag31);
				}
			}
		}

		public bool AllowExecute
		{
			get
			{
				bool e = RunValidation();
				return (this.Checks & CheckKind.Execute) != 0;
			}
			set
			{
				bool flag = !this.CanModify;
				if (flag)
				{
					throw new InvalidOperationException(MessageCatalog.GetString(5155));
				}
				bool flag2 = value;
				if (flag2)
				{
					this.Checks |= CheckKind.Execute;
				}
				else
				{
					// This mask leaves out Execute and keeps Read and Write.
					this.Checks &= (CheckKind.Flag00 | CheckKind.Read | CheckKind.Write | CheckKind.Flag03 | CheckKind.Flag04 | CheckKind.Flag05 | CheckKind.Flag06 | CheckKind.Flag07 | CheckKind.Flag08 | CheckKind.Flag09 | CheckKind.Flag10 | CheckKind.Flag11 | CheckKind.Flag13 | CheckKind.Flag14 | CheckKind.Flag15 | CheckKind.Flag16 | CheckKind.Delete | CheckKind.Share | CheckKind.Flag19 | CheckKind.Flag20 | CheckKind.Export | CheckKind.Flag22 | CheckKind.Flag23 | CheckKind.Print | CheckKind.Flag25 | CheckKind.Flag26 | CheckKind.Flag27 | CheckKind.Flag28 | CheckKind.Flag29 | CheckKind.Flag30 | CheckKind.Flag31);
				}
			}
		}

		public bool AllowDelete
		{
			get
			{
				bool e = RunValidation();
				return (this.Checks & CheckKind.Delete) != 0;
			}
			set
			{
				bool flag = !this.CanModify;
				if (flag)
				{
					throw new InvalidOperationException(MessageCatalog.GetString(5155));
				}
				bool flag2 = value;
				if (flag2)
				{
					this.Checks |= CheckKind.Delete;
				}
				else
				{
					// This mask leaves out Delete while Share and Export survive.
					this.Checks &= (CheckKind.Flag00 | CheckKind.Read | CheckKind.Write | CheckKind.Flag03 | CheckKind.Flag04 | CheckKind.Flag05 | CheckKind.Flag06 | CheckKind.Flag07 | CheckKind.Flag08 | CheckKind.Flag09 | CheckKind.Flag10 | CheckKind.Flag11 | CheckKind.Execute | CheckKind.Flag13 | CheckKind.Flag14 | CheckKind.Flag15 | CheckKind.Flag16 | CheckKind.Share | CheckKind.Flag19 | CheckKind.Flag20 | CheckKind.Export | CheckKind.Flag22 | CheckKind.Flag23 | CheckKind.Print | CheckKind.Flag25 | CheckKind.Flag26 | CheckKind.Flag27 | CheckKind.Flag28 | CheckKind.Flag29 | CheckKind.Flag30 | CheckKind.Flag31);
				}
			}
		}

		public bool AllowShare
		{
			get
			{
				bool e = RunValidation();
				return (this.Checks & CheckKind.Share) != 0;
			}
			set
			{
				bool flag = !this.CanModify;
				if (flag)
				{
					throw new InvalidOperationException(MessageCatalog.GetString(5155));
				}
				bool flag2 = value;
				if (flag2)
				{
					this.Checks |= CheckKind.Share;
				}
				else
				{
					// This mask omits Share, so Delete|Share becomes Delete.
					this.Checks &= (CheckKind.Flag00 | CheckKind.Read | CheckKind.Write | CheckKind.Flag03 | CheckKind.Flag04 | CheckKind.Flag05 | CheckKind.Flag06 | CheckKind.Flag07 | CheckKind.Flag08 | CheckKind.Flag09 | CheckKind.Flag10 | CheckKind.Flag11 | CheckKind.Execute | CheckKind.Flag13 | CheckKind.Flag14 | CheckKind.Flag15 | CheckKind.Flag16 | CheckKind.Delete | CheckKind.Flag19 | CheckKind.Flag20 | CheckKind.Export | CheckKind.Flag22 | CheckKind.Flag23 | CheckKind.Print | CheckKind.Flag25 | CheckKind.Flag26 | CheckKind.Flag27 | CheckKind.Flag28 | CheckKind.Flag29 | CheckKind.Flag30 | CheckKind.Flag31);
				}
			}
		}

		public bool AllowExport
		{
			get
			{
				bool e = RunValidation();
				return (this.Checks & CheckKind.Export) != 0;
			}
			set
			{
				bool flag = !this.CanModify;
				if (flag)
				{
					throw new InvalidOperationException(MessageCatalog.GetString(5155));
				}
				bool flag2 = value;
				if (flag2)
				{
					this.Checks |= CheckKind.Export;
				}
				else
				{
					// This mask omits Export and keeps Print and the other listed flags.
					this.Checks &= (CheckKind.Flag00 | CheckKind.Read | CheckKind.Write | CheckKind.Flag03 | CheckKind.Flag04 | CheckKind.Flag05 | CheckKind.Flag06 | CheckKind.Flag07 | CheckKind.Flag08 | CheckKind.Flag09 | CheckKind.Flag10 | CheckKind.Flag11 | CheckKind.Execute | CheckKind.Flag13 | CheckKind.Flag14 | CheckKind.Flag15 | CheckKind.Flag16 | CheckKind.Delete | CheckKind.Share | CheckKind.Flag19 | CheckKind.Flag20 | CheckKind.Flag22 | CheckKind.Flag23 | CheckKind.Print | CheckKind.Flag25 | CheckKind.Flag26 | CheckKind.Flag27 | CheckKind.Flag28 | CheckKind.Flag29 | CheckKind.Flag30 | CheckKind.Flag31);
				}
			}
		}

		/// <summary>
		/// Returns false with a catalog message in error for the first failed precondition. When
		/// both preconditions pass, the result comes only from HashUtil.Verify, and error is left
		/// as the caller passed it.
		/// </summary>
		internal bool TryValidate(ref string error)
		{
			bool flag = ArrayUtil.IsNullOrEmpty(this.EventName);
			bool result;
			if (flag)
			{
				// An empty EventName is checked first, so its message wins even when Channel and
				// Data are also empty.
				error = MessageCatalog.GetString(5240);
				result = false;
			}
			else
			{
				// A single message covers both an empty Channel and an empty Data; the cast lets
				// Data go through the same array check.
				bool flag2 = ArrayUtil.IsNullOrEmpty(this.Channel) || ArrayUtil.IsNullOrEmpty((Array)this.Data);
				if (flag2)
				{
					error = MessageCatalog.GetString(5536);
					result = false;
				}
				else
				{
					result = HashUtil.Verify(this, this.Data);
				}
			}
			return result;
		}

		/// <summary>
		/// Suppressing finalization after the managed teardown means the same cleanup does not run
		/// again from a finalizer.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected void Dispose(bool disposing)
		{
			// Any exception from the teardown calls is caught and discarded, so Dispose returns
			// normally even if a step fails partway.
			try
			{
				if (disposing)
				{
					// A client whose Result is still Pending skips all teardown. Any other state
					// runs all six calls in this order.
					if (this.Result != LicenseState.Pending)
					{
						this.CloseStream(true);
						this.ReleaseSession();
						this.ReleaseRefreshSession();
						this.ClearCache();
						this.Shutdown(true);
						this.CheckPolicy();
					}
				}
			}
			catch
			{
			}
		}

	}
}
