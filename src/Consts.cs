/*
 * Holds fixed identifiers grouped by use: three GUIDs, four integer keys from 2001 to 2004, and
 * the table and column names for client action rows.
 */
using System;
namespace ElvaTo {
	public static class Consts {
		public static class ReceiptEnvironments {
			public static readonly Guid ActionsData = new Guid( "{C530A62A-02E0-40B2-A08A-29D5C2269751}" );
			public static readonly Guid ActionsCoupons = new Guid( "{AF9423B4-8F1E-4F5F-B297-75414F40F614}" );
			public static readonly Guid BadCoupons = new Guid( "{838A1E48-C282-426C-ABFB-FA0F75411FA3}" );
		}

		public static class SalesExtKeys {
			/// <summary>
			/// These are static readonly, not const, so other assemblies read the values at run
			/// time instead of copying them in at compile time.
			/// </summary>
			public static readonly int ActionItemDiscountKeys = 2001;
			public static readonly int ActionItemBonusKeys = 2002;
			public static readonly int ActionDiscountKeys = 2003;
			public static readonly int ActionBonusKeys = 2004;
		}

		public static class ClntActions {
			public const string TableName = "CLNTACTIONS";
			public const string ClntId = "CLNTID";
			public const string ActionsData = "ACTIONSDATA";
		}
	}
}
