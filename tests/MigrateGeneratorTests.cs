using System.Threading.Tasks;
using EntityFramework.Extensions.Stubs;
using Xunit;

namespace EntityFramework.Extensions.Tests
{
	public class MigrateGeneratorTests
	{
		static SqlServerCatalogue catalogue()
		{
			var c = new SqlServerCatalogue();
			c.AddTable("dbo", "Users");
			c.AddTable("dbo", "Orders");
			c.AddTable("dbo", "sysdiagrams");
			c.AddTable("sales", "Regions");
			c.AddColumn("dbo", "Users", "Name", "nvarchar", -1, null, null, true, 2);
			c.AddColumn("dbo", "Users", "Id", "int", null, 10, 0, false, 1);
			c.AddColumn("dbo", "Users", "Email", "nvarchar", 100, null, null, false, 3);
			c.AddColumn("dbo", "Users", "Created", "datetime2", null, null, null, false, 4);
			c.AddColumn("dbo", "Users", "Active", "bit", null, null, null, false, 5);
			c.AddColumn("dbo", "Users", "Born", "date", null, null, null, true, 6);
			c.AddColumn("dbo", "Orders", "Id", "bigint", null, 19, 0, false, 1);
			c.AddColumn("dbo", "Orders", "UserId", "int", null, 10, 0, false, 2);
			c.AddColumn("dbo", "Orders", "Total", "decimal", null, 18, 2, true, 3);
			c.AddColumn("dbo", "Orders", "Token", "uniqueidentifier", null, null, null, false, 4);
			c.AddColumn("dbo", "Orders", "UserEmail", "varchar", 100, null, null, true, 5);
			c.AddColumn("sales", "Regions", "Id", "smallint", null, 5, 0, false, 1);
			c.AddIndexColumn("dbo", "Users", "PK_Users", 1, 1, "Id", false);
			c.AddIndexColumn("dbo", "Users", "IX_Users_Email_Created", 2, 2, "Created", true);
			c.AddIndexColumn("dbo", "Users", "IX_Users_Email_Created", 2, 1, "Email", false);
			c.AddIndexColumn("dbo", "Orders", "PK_Orders", 1, 1, "Id", false);
			c.AddIndexColumn("sales", "Regions", "PK_Regions", 1, 1, "Id", false);
			c.AddForeignKey("FK_Orders_Users", "dbo", "Orders", "UserId", "dbo", "Users", "Id", "NO ACTION", "CASCADE");
			c.AddForeignKey("FK_Orders_UserEmail", "dbo", "Orders", "UserId", "dbo", "Users", "Id", "NO ACTION", "NO ACTION");
			c.AddForeignKey("FK_Orders_UserEmail", "dbo", "Orders", "UserEmail", "dbo", "Users", "Email", "NO ACTION", "NO ACTION");
			c.AddForeignKey("FK_Regions_Users", "sales", "Regions", "Id", "dbo", "Users", "Id", "NO ACTION", "NO ACTION");
			return c;
		}

		[Fact]
		public async Task GeneratesTheSchemasTables()
		{
			var r = await new MigrateGenerator<MigrateGeneratorAdapterMSSQL>(catalogue()).GenerateAsync("dbo");
			Assert.Equal(TABLES + "\n" + FOREIGN_KEYS, string.Join("\n", r));
		}

		[Fact]
		public async Task IndexesFlagLeavesOutForeignKeys()
		{
			var r = await new MigrateGenerator<MigrateGeneratorAdapterMSSQL>(catalogue(), MigrateGeneratorFlags.Indexes).GenerateAsync("dbo");
			Assert.Equal(TABLES, string.Join("\n", r));
		}

		const string TABLES = @"#region Table: Users
Create.Table(""Users"").InSchema(""dbo"")
	.WithColumn(""Id"").AsInt32().NotNullable()
	.WithColumn(""Name"").AsString(int.MaxValue).Nullable()
	.WithColumn(""Email"").AsString(100).NotNullable()
	.WithColumn(""Created"").AsDateTime().NotNullable()
	.WithColumn(""Active"").AsBoolean().NotNullable()
	.WithColumn(""Born"").AsCustom(""date"").Nullable();
Create.PrimaryKey(""PK_Users"").OnTable(""Users"").InSchema(""dbo"").Columns(""Id"");
Create.Index(""IX_Users_Email_Created"").OnTable(""Users"").InSchema(""dbo"")
	.OnColumn(""Email"").Ascending()
	.OnColumn(""Created"").Descending();
#endregion

#region Table: Orders
Create.Table(""Orders"").InSchema(""dbo"")
	.WithColumn(""Id"").AsInt64().NotNullable()
	.WithColumn(""UserId"").AsInt32().NotNullable()
	.WithColumn(""Total"").AsCustom(""decimal(18,2)"").Nullable()
	.WithColumn(""Token"").AsGuid().NotNullable()
	.WithColumn(""UserEmail"").AsCustom(""varchar(100)"").Nullable();
Create.PrimaryKey(""PK_Orders"").OnTable(""Orders"").InSchema(""dbo"").Columns(""Id"");
#endregion
";

		const string FOREIGN_KEYS = @"#region Foreign keys
Create.ForeignKey(""FK_Orders_Users"")
	.FromTable(""Orders"").InSchema(""dbo"").ForeignColumn(""UserId"")
	.ToTable(""Users"").InSchema(""dbo"").PrimaryColumn(""Id"")
	.OnDelete(Rule.Cascade).OnUpdate(Rule.None);
Create.ForeignKey(""FK_Orders_UserEmail"")
	.FromTable(""Orders"").InSchema(""dbo"").ForeignColumns(""UserId"", ""UserEmail"")
	.ToTable(""Users"").InSchema(""dbo"").PrimaryColumns(""Id"", ""Email"")
	.OnDelete(Rule.None).OnUpdate(Rule.None);
#endregion";
	}
}
