/*
 * Tests for the PLC driver against values placed in an Image. They check that addresses are parsed
 * and validated per value type, and that PlcRange groups items of one area into a byte span. They
 * also check that the driver reads each item's bytes into its value and quality and writes values
 * back. Start wraps the test items in PlcItem objects and starts a driver on them. Each driver
 * test disposes that driver in finally, so no reads go on after the Image is gone.
 */
using System;
using System.Collections;
using System.IO;
using GARRILIX.Plcsim;
using Xunit;

namespace GARRILIX.Tests
{
	public class PlcsimTests
	{
		static PlcDriver Start(params TestItem[] items)
		{
			ArrayList list = new ArrayList();
			foreach (TestItem item in items)
				list.Add(new PlcItem(item));
			PlcDriver driver = new PlcDriver();
			driver.Initialize(list, 10, 100);
			return driver;
		}

		// Job 9: values set in the image reach the items; an M word is written and an I bit set.
		[Fact]
		public void DriverReadsAndWritesTheSimulatorImage()
		{
			using (Image image = new Image())
			{
				// Bytes are big-endian: 04 D2 is 0x04D2, or 1234, for MW10, and 3F C0 00 00 is the
				// single-precision 1.5 for DB1.DBD4; Q0.0 is bit 0 of 0x01.
				image.Set(1, "M", 10, 0x04, 0xD2);
				image.Set(1, "DB1", 4, 0x3F, 0xC0, 0x00, 0x00);
				image.Set(1, "Q", 0, 0x01);
				TestItem word = new TestItem("MW10", (short)0);
				TestItem real = new TestItem("DB1.DBD4", 0f);
				TestItem input = new TestItem("I0.1", false);
				TestItem output = new TestItem("Q0.0", false);
				PlcDriver driver = Start(word, real, input, output);
				try
				{
					// The input item is left out of the wait; only the three items whose values
					// are checked below need Good quality.
					Assert.True(Wait.Until(() => word.Quality == PlcQuality.Good && real.Quality == PlcQuality.Good && output.Quality == PlcQuality.Good));
					Assert.Equal((short)1234, word.Value);
					Assert.Equal(1.5f, real.Value);
					Assert.Equal(true, output.Value);

					Assert.Equal(PlcQuality.Good, word.Write((short)-2));
					input.Set(true);
					// Setting I0.1 sets bit 1 of input byte 0, giving 0x02; writing -2 to MW10
					// leaves FF FE in M bytes 10 and 11.
					Assert.True(Wait.Until(() => image.Get(1, "I", 0) == 0x02 && (short)word.Value == -2));
					Assert.Equal(0xFF, image.Get(1, "M", 10));
					Assert.Equal(0xFE, image.Get(1, "M", 11));
				}
				finally
				{
					driver.Dispose();
				}
			}
		}

		[Theory]
		[InlineData("I0.0", "bool", 1, true)]
		[InlineData("q1.7", "bool", 1, true)]
		[InlineData("MB3", "byte", 1, true)]
		[InlineData("MW4", "short", 1, true)]
		[InlineData("MD6", "float", 1, true)]
		[InlineData("DB5.DBX2.1", "bool", 1, true)]
		[InlineData("db5.dbd2", "int", 1, true)]
		[InlineData("DB5.DBB0", "date", 1, true)]
		[InlineData("MW4", "int", 1, false)]
		[InlineData("MB3", "bool", 1, false)]
		[InlineData("I0", "bool", 1, false)]
		[InlineData("I0.8", "bool", 1, false)]
		[InlineData("X1.0", "bool", 1, false)]
		[InlineData("DBW2", "short", 1, false)]
		[InlineData("I0.0", "bool", 0, false)]
		[InlineData("I0.0", "null", 1, false)]
		public void AddressesAreValidatedPerType(string path, string type, int instance, bool valid)
		{
			// Each type name maps to a default value of that type, and the name null maps to a
			// null value, so the outcome depends on the address, the value's type and the instance
			// together.
			object value = type == "bool" ? (object)false : type == "byte" ? (object)(byte)0 : type == "short" ? (object)(short)0
				: type == "int" ? (object)0 : type == "float" ? (object)0f : type == "date" ? (object)DateTime.Now : null;
			Assert.Equal(valid, new PlcItem(new TestItem(path, value) { Instance = instance }).IsValid);
		}

		[Fact]
		public void RangeTakesInItemsOfItsAreaAndGrowsOverThem()
		{
			TestItem first = new TestItem("MD10", 0);
			PlcRange range = new PlcRange(new PlcItem(first));
			// Before any read the items get Bad_CommFailure and no value.
			Assert.Equal(PlcQuality.Bad_CommFailure, first.Quality);
			Assert.Null(first.Value);

			// MD10 covers bytes 10 to 13. Adding MW6 and MD20 widens the range to bytes 6 to 23,
			// so CacheByte accepts 6 and 23 and throws for 5 and 24. QW6 lies in another area and
			// is refused.
			Assert.True(range.AddItem(new PlcItem(new TestItem("MW6", (short)0))));
			Assert.True(range.AddItem(new PlcItem(new TestItem("MD20", 0))));
			Assert.False(range.AddItem(new PlcItem(new TestItem("QW6", (short)0))));
			range.CacheByte(6);
			range.CacheByte(23);
			Assert.Throws<IndexOutOfRangeException>(() => range.CacheByte(5));
			Assert.Throws<IndexOutOfRangeException>(() => range.CacheByte(24));

			PlcRange block = new PlcRange(new PlcItem(new TestItem("DB1.DBW0", (short)0)));
			// Data block items join a range only when their block number matches.
			Assert.False(block.AddItem(new PlcItem(new TestItem("DB2.DBW0", (short)0))));
			Assert.True(block.AddItem(new PlcItem(new TestItem("DB1.DBW4", (short)0))));
			// Area types key hashtables by their letter.
			Assert.True(new Hashtable { { PlcAreaType.FromString("M"), 1 } }.ContainsKey(PlcAreaType.FromString("m")));
		}

		[Fact]
		public void ValuesAreDecodedAndEncodedPerType()
		{
			using (Image image = new Image())
			{
				image.Set(1, "Q", 0, 1, 2, 3, 4, 5, 6, 7);
				// M bytes 0 to 3 read as -2 for MD0, bytes 4 and 5 as -2 for MW4, and bytes 6 to 9
				// as 1.5 for MD6.
				image.Set(1, "M", 0, 0xFF, 0xFF, 0xFF, 0xFE, 0xFF, 0xFE, 0x3F, 0xC0, 0x00, 0x00);
				// The DB2 bytes are BCD date and time fields. DB3 differs only in its month byte,
				// 0x00, and its item ends with Uncertain quality and the value asserted below.
				image.Set(1, "DB2", 0, 0x24, 0x12, 0x31, 0x23, 0x59, 0x58, 0x12, 0x34);
				image.Set(1, "DB3", 0, 0x24, 0x00, 0x31, 0x23, 0x59, 0x58, 0x12, 0x34);
				TestItem bytes = new TestItem("QB0", new byte[7]);
				TestItem dword = new TestItem("MD0", 0);
				TestItem word = new TestItem("MW4", (short)0);
				TestItem real = new TestItem("MD6", 0f);
				TestItem date = new TestItem("DB2.DBB0", DateTime.MinValue);
				TestItem badDate = new TestItem("DB3.DBB0", DateTime.MinValue);
				// DB4 is never Set here; its item is still expected to reach Good quality, and
				// writing -1 and 2 to it is expected to give bytes FF 02.
				TestItem signedBytes = new TestItem("DB4.DBB0", new sbyte[2]);
				PlcDriver driver = Start(bytes, dword, word, real, date, badDate, signedBytes);
				try
				{
					Assert.True(Wait.Until(() => bytes.Quality == PlcQuality.Good && dword.Quality == PlcQuality.Good
						&& date.Quality == PlcQuality.Good && badDate.Quality == PlcQuality.Uncertain && signedBytes.Quality == PlcQuality.Good));
					// Seven bytes are read as 4, 2 and 1.
					Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7 }, bytes.Value);
					Assert.Equal(-2, dword.Value);
					Assert.Equal((short)-2, word.Value);
					Assert.Equal(1.5f, real.Value);
					Assert.Equal(new DateTime(2024, 12, 31, 23, 59, 58, 123), date.Value);
					Assert.Equal(new DateTime(1999, 11, 30), badDate.Value);

					dword.Write(-3);
					word.Write((short)-3);
					real.Write(2.5f);
					date.Write(new DateTime(2024, 12, 31, 23, 59, 58));
					signedBytes.Write(new sbyte[] { -1, 2 });
					// The DB4 file is read right after Write, without waiting, so the signed byte
					// write must already be in the file when Write returns.
					Assert.Equal(new byte[] { 0xFF, 0x02 }, File.ReadAllBytes(image.File(1, "DB4")));
					Assert.True(Wait.Until(() => (int)dword.Value == -3 && (float)real.Value == 2.5f && ((DateTime)date.Value).Millisecond == 0));
					Assert.Equal((short)-3, word.Value);
					Assert.Equal(new DateTime(2024, 12, 31, 23, 59, 58), date.Value);
					// Writing -3 as a dword and as a word gives FF FF FF FD and FF FD, and writing
					// 2.5 gives 40 20 00 00.
					Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFD, 0xFF, 0xFD, 0x40, 0x20, 0, 0 }, File.ReadAllBytes(image.File(1, "M")));
					// Date and time, then the day of the week (Tuesday is 3).
					Assert.Equal(new byte[] { 0x24, 0x12, 0x31, 0x23, 0x59, 0x58, 0x00, 0x03 }, File.ReadAllBytes(image.File(1, "DB2")));
				}
				finally
				{
					driver.Dispose();
				}
			}
		}

		[Fact]
		public void ItemsGetBadQualityWhenTheImageCannotBeRead()
		{
			using (Image image = new Image())
			{
				// A folder where the M image should be makes every read of it fail.
				Directory.CreateDirectory(image.File(1, "M"));
				TestItem word = new TestItem("MW0", (short)0);
				PlcDriver driver = Start(word);
				try
				{
					// Right after start, before the first read, the item still carries its initial
					// Bad_CommFailure; it turns Bad once the read fails.
					Assert.Equal(PlcQuality.Bad_CommFailure, word.Quality);
					Assert.True(Wait.Until(() => word.Quality == PlcQuality.Bad));
					Assert.Null(word.Value);
				}
				finally
				{
					driver.Dispose();
				}
			}
		}

		[Fact]
		public void ItemWithoutDriverReportsConfigurationError()
		{
			TestItem item = new TestItem("MW0", (short)0);
			object value;
			// Without Start no driver is attached, so both calls return Bad_ConfigurationError and
			// the read gives a null value.
			Assert.Equal(PlcQuality.Bad_ConfigurationError, item.Write((short)1));
			Assert.Equal(PlcQuality.Bad_ConfigurationError, item.Read(out value));
			Assert.Null(value);
		}
	}
}
