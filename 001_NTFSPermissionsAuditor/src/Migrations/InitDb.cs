using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NTFSPermissionsAuditor.Migrations
{
    /// <inheritdoc />
    public partial class InitDb : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "DirectoryItem");

            migrationBuilder.DropTable(name: "ExcludeItem");

            migrationBuilder.DropTable(name: "FilterItem");

            migrationBuilder.DropTable(name: "Permission");

            migrationBuilder.DropTable(name: "TaskHistory");

            migrationBuilder.DropTable(name: "UserSettings");

            migrationBuilder.DropTable(name: "AccountData");

            migrationBuilder.DropTable(name: "Folders");

            migrationBuilder.DropTable(name: "Tasks");

            migrationBuilder.DropTable(name: "Reports");

            migrationBuilder.DropTable(name: "Profiles");

            migrationBuilder.DropTable(name: "FilterGroups");
        }
    }
}
