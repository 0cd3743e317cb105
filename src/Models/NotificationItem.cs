/*
 * Notification model whose validation never reports errors. Each GetErrors call resets the error
 * list and flag, then returns null for a null property name and an empty list otherwise.
 */
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Dynamic;
using System.Runtime.CompilerServices;

namespace TimesheetExpress.Models
{
	public class NotificationItem : NotificationItemBase
	{
		#region Validation
		public override System.Collections.IEnumerable GetErrors(string propertyName)
		{
			Errors = new List<string>();
			HasErrors = false;

			if (propertyName == null)
			{
				return null;
			}

			return Errors;
		}

		/// <summary>
		/// Passes straight through to the base notifier.
		/// </summary>
		public override void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			base.NotifyPropertyChanged(propertyName);
		}
		#endregion
	}
}
