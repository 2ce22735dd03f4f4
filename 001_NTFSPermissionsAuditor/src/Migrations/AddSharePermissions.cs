/*
 * Adds the SharePermissions table, which links each share-level permission row to an AccountData
 * row and optionally to a Folder, and indexes both links. Down removes the table again.
 * Program.Main applies this migration through Database.Migrate.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NTFSPermissionsAuditor.Migrations
{
    /// <inheritdoc />
    public partial class AddSharePermissions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Allow is a bool stored as a SQLite INTEGER. FolderId is nullable, while ReportId is
            // a required plain column with no foreign key.
            migrationBuilder.CreateTable(
                name: "SharePermissions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ReportId = table.Column<int>(type: "INTEGER", nullable: false),
                    AccountDataId = table.Column<int>(type: "INTEGER", nullable: false),
                    AccessLevel = table.Column<int>(type: "INTEGER", nullable: false),
                    Allow = table.Column<bool>(type: "INTEGER", nullable: false),
                    FolderId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SharePermissions", x => x.Id);
                    // Cascade means that deleting an AccountData row also deletes its share
                    // permissions.
                    table.ForeignKey(
                        name: "FK_SharePermissions_AccountData_AccountDataId",
                        column: x => x.AccountDataId,
                        principalTable: "AccountData",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Unlike the AccountData key, this key sets no delete action, and a null
                    // FolderId is allowed.
                    table.ForeignKey(
                        name: "FK_SharePermissions_Folders_FolderId",
                        column: x => x.FolderId,
                        principalTable: "Folders",
                        principalColumn: "Id");
                });

            // Indexing both foreign-key columns lets lookups by account or by folder avoid
            // scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_SharePermissions_AccountDataId",
                table: "SharePermissions",
                column: "AccountDataId");

            migrationBuilder.CreateIndex(
                name: "IX_SharePermissions_FolderId",
                table: "SharePermissions",
                column: "FolderId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its indexes and keys.
            migrationBuilder.DropTable(
                name: "SharePermissions");
        }
    }
}
