/*
 * Defines serializable data holders in which ActionsData pairs a client ID with arrays of Discount
 * and Bonus entries. Each entry carries date and time strings, int arrays art and grp, coupon,
 * cond, value and key strings, and a DiscValues object. The properties only wrap fields with no
 * checks, so any of them stays null or zero until set.
 */
using System;
using Phoenix.OS.CashDesk.CashDeskSys.Domain;
namespace ElvaTo {
	/// <summary>
	/// Marked [Serializable], so field-based serializers write the private fields, and renaming or
	/// retyping them changes the stored form.
	/// </summary>
	[Serializable]
	public class ActionsData {
		private Discount[] discount_;
		private Bonus[] bonus_;
		private int clientID_;

		public Discount[] discount {
			get { return discount_; }
			set { discount_ = value; }
		}
		public Bonus[] bonus {
			get { return bonus_; }
			set { bonus_ = value; }
		}
		public int clientID {
			get { return clientID_; }
			set { clientID_ = value; }
		}
	}

	[Serializable]
	public class Discount {
		private string date_;
		private string time_;
		private int[] art_;
		private int[] grp_;
		private string coupon_;
		private string cond_;
		private string value_;
		private string key_;
		private DiscValues discValues_;

		public string date {
			get { return date_; }
			set { date_ = value; }
		}
		public string time {
			get { return time_; }
			set { time_ = value; }
		}
		public int[] art {
			get { return art_; }
			set { art_ = value; }
		}
		public int[] grp {
			get { return grp_; }
			set { grp_ = value; }
		}
		public string coupon {
			get { return coupon_; }
			set { coupon_ = value; }
		}
		public string cond {
			get { return cond_; }
			set { cond_ = value; }
		}
		/// <summary>
		/// Inside this setter, value is the implicit setter parameter, not the property, so the
		/// assignment stores the incoming string and does not recurse.
		/// </summary>
		public string value {
			get { return value_; }
			set { value_ = value; }
		}
		public string key {
			get { return key_; }
			set { key_ = value; }
		}
		public DiscValues discValues {
			get { return discValues_; }
			set { discValues_ = value; }
		}
	}

	/// <summary>
	/// Bonus has the same members and types as Discount but is a separate type, so converting
	/// between them means copying each field.
	/// </summary>
	[Serializable]
	public class Bonus {
		private string date_;
		private string time_;
		private int[] art_;
		private int[] grp_;
		private string coupon_;
		private string cond_;
		private string value_;
		private string key_;
		private DiscValues discValues_;

		public string date {
			get { return date_; }
			set { date_ = value; }
		}
		public string time {
			get { return time_; }
			set { time_ = value; }
		}
		public int[] art {
			get { return art_; }
			set { art_ = value; }
		}
		public int[] grp {
			get { return grp_; }
			set { grp_ = value; }
		}
		public string coupon {
			get { return coupon_; }
			set { coupon_ = value; }
		}
		public string cond {
			get { return cond_; }
			set { cond_ = value; }
		}
		public string value {
			get { return value_; }
			set { value_ = value; }
		}
		public string key {
			get { return key_; }
			set { key_ = value; }
		}
		public DiscValues discValues {
			get { return discValues_; }
			set { discValues_ = value; }
		}
	}
}
