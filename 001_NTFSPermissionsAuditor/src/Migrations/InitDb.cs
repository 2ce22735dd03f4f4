/*
 * Builds the whole SQLite schema in one step: Up creates twelve tables with their keys and foreign
 * keys, then adds an index on every foreign key column, and Down drops all twelve tables again.
 * Tables are created so that each table named as a principal already exists before a foreign key
 * points at it. Profiles sit at the centre: directory selections, exclusions, reports and
 * scheduled tasks hang off a profile and cascade away with it. Task run history cascades from
 * tasks, and filter items cascade from filter groups. Down reverses this by dropping dependent
 * tables before the tables they reference.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace NTFSPermissionsAuditor.Migrations
{
    /// <inheritdoc />
    public partial class InitDb : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Column types follow SQLite storage rules: bool values are stored as INTEGER 0 or 1,
            // strings as TEXT, and the Sqlite:Autoincrement annotation makes Id an INTEGER PRIMARY
            // KEY AUTOINCREMENT. Such a key is assigned by the database on insert and is not
            // reused after a row is deleted. ReportId here is a plain integer with no foreign key,
            // so the database neither checks it against Reports nor removes these rows when a
            // report goes.
            migrationBuilder.CreateTable(
                name: "AccountData",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ReportId = table.Column<int>(type: "INTEGER", nullable: false),
                    GroupMembersString = table.Column<string>(type: "TEXT", nullable: true),
                    SidValue = table.Column<string>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    DomainNameNetBIOS = table.Column<string>(type: "TEXT", nullable: true),
                    DomainNameDNS = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    AccountName = table.Column<string>(type: "TEXT", nullable: true),
                    Manager = table.Column<string>(type: "TEXT", nullable: true),
                    Department = table.Column<string>(type: "TEXT", nullable: true),
                    JobTitle = table.Column<string>(type: "TEXT", nullable: true),
                    Disabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    NoGroupMembers = table.Column<bool>(type: "INTEGER", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    CannotFindSIDDetails = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Only Id is keyed, so nothing in the schema stops two rows with the same
                    // SidValue and ReportId.
                    table.PrimaryKey("PK_AccountData", x => x.Id);
                });

            // Created before FilterItem and Profiles because both declare foreign keys to this
            // table.
            migrationBuilder.CreateTable(
                name: "FilterGroups",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Name is required but not unique; no index is created on it.
                    table.PrimaryKey("PK_FilterGroups", x => x.Id);
                });

            // DateTime columns such as Modified are stored as TEXT, so ordering and comparison in
            // SQL work on the stored text form. ReportId again carries no foreign key.
            migrationBuilder.CreateTable(
                name: "Folders",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Path = table.Column<string>(type: "TEXT", nullable: false),
                    Modified = table.Column<DateTime>(type: "TEXT", nullable: true),
                    OwnerEmail = table.Column<string>(type: "TEXT", nullable: true),
                    Owner = table.Column<string>(type: "TEXT", nullable: false),
                    Inherited = table.Column<bool>(type: "INTEGER", nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    ReportId = table.Column<int>(type: "INTEGER", nullable: false),
                    ParentFolderID = table.Column<int>(type: "INTEGER", nullable: true),
                    Depth = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The single primary key on Id is also the target of the self-reference below,
                    // which lets folder rows form a tree.
                    table.PrimaryKey("PK_Folders", x => x.Id);
                    // This self-reference links a folder to its parent, and a null ParentFolderID
                    // marks a root. No delete action is given, so the database neither deletes nor
                    // nulls child rows. While foreign keys are enforced, deleting a folder that
                    // still has children is rejected, so children must be removed or re-parented
                    // first.
                    table.ForeignKey(
                        name: "FK_Folders_Folders_ParentFolderID",
                        column: x => x.ParentFolderID,
                        principalTable: "Folders",
                        principalColumn: "Id");
                });

            // Id has no Autoincrement annotation, so the code that inserts a setting supplies its
            // key. For example, storing a value under key 3 writes Id 3 directly, and a second
            // insert with 3 fails on the primary key.
            migrationBuilder.CreateTable(
                name: "UserSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Only the key column is constrained; Value may be null.
                    table.PrimaryKey("PK_UserSettings", x => x.Id);
                });

            // Field, Operation and FilterLink are stored as integers, so reordering whatever enum
            // they map to would change the meaning of rows already saved.
            migrationBuilder.CreateTable(
                name: "FilterItem",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Field = table.Column<int>(type: "INTEGER", nullable: false),
                    Operation = table.Column<int>(type: "INTEGER", nullable: false),
                    FilterValue = table.Column<string>(type: "TEXT", nullable: false),
                    FilterLink = table.Column<int>(type: "INTEGER", nullable: false),
                    FilterGroupId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Filter items have no ordering column, so any order among them comes from Id
                    // or from the code that reads them.
                    table.PrimaryKey("PK_FilterItem", x => x.Id);
                    // Cascade means deleting a filter group deletes all of its filter items in the
                    // same statement.
                    table.ForeignKey(
                        name: "FK_FilterItem_FilterGroups_FilterGroupId",
                        column: x => x.FilterGroupId,
                        principalTable: "FilterGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // FilterGroupID is nullable, so a profile may have no filter group. LimitDepthLevel is
            // stored whether or not LimitDepth is set.
            migrationBuilder.CreateTable(
                name: "Profiles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AltPassword = table.Column<string>(type: "TEXT", nullable: true),
                    LastDirectory = table.Column<string>(type: "TEXT", nullable: true),
                    FilterGroupID = table.Column<int>(type: "INTEGER", nullable: true),
                    GetGroupMembers = table.Column<bool>(type: "INTEGER", nullable: false),
                    GetNestedGroupMembers = table.Column<bool>(type: "INTEGER", nullable: false),
                    UseAltCredentials = table.Column<bool>(type: "INTEGER", nullable: false),
                    AltUsername = table.Column<string>(type: "TEXT", nullable: true),
                    ExcludeSystemDirectories = table.Column<bool>(type: "INTEGER", nullable: false),
                    ExcludeReparsePoints = table.Column<bool>(type: "INTEGER", nullable: false),
                    LimitDepth = table.Column<bool>(type: "INTEGER", nullable: false),
                    LimitDepthLevel = table.Column<int>(type: "INTEGER", nullable: false),
                    ExcludeDisabledAccounts = table.Column<bool>(type: "INTEGER", nullable: false),
                    ExcludeUnresolvedAccounts = table.Column<bool>(type: "INTEGER", nullable: false),
                    ExcludeGroupsFromXLSXExport = table.Column<bool>(type: "INTEGER", nullable: false),
                    EnablePrivilege = table.Column<bool>(type: "INTEGER", nullable: false),
                    ShowOnlyChangedFolders = table.Column<bool>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Name is required, but the only uniqueness rule on this table is the key.
                    table.PrimaryKey("PK_Profiles", x => x.Id);
                    // No delete action is given. While foreign keys are enforced, a filter group
                    // that a profile still references cannot be deleted, and the profile's
                    // FilterGroupID is not cleared.
                    table.ForeignKey(
                        name: "FK_Profiles_FilterGroups_FilterGroupID",
                        column: x => x.FilterGroupID,
                        principalTable: "FilterGroups",
                        principalColumn: "Id");
                });

            // Created after AccountData and Folders because it references both. ParentGroupName is
            // non-null, so a writer must store an empty string rather than null when there is no
            // parent group.
            migrationBuilder.CreateTable(
                name: "Permission",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ReportId = table.Column<int>(type: "INTEGER", nullable: false),
                    IsInherited = table.Column<bool>(type: "INTEGER", nullable: false),
                    Allow = table.Column<bool>(type: "INTEGER", nullable: false),
                    AppliesTo = table.Column<int>(type: "INTEGER", nullable: false),
                    PermissionRights = table.Column<int>(type: "INTEGER", nullable: false),
                    ParentGroupName = table.Column<string>(type: "TEXT", nullable: false),
                    AccountDataId = table.Column<int>(type: "INTEGER", nullable: false),
                    FolderId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // One row per access entry; the same account and folder can appear in several
                    // rows with different rights or Allow values.
                    table.PrimaryKey("PK_Permission", x => x.Id);
                    // Cascade: deleting an AccountData row removes every Permission row that
                    // points at it.
                    table.ForeignKey(
                        name: "FK_Permission_AccountData_AccountDataId",
                        column: x => x.AccountDataId,
                        principalTable: "AccountData",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // FolderId is nullable and has no delete action. A permission may exist
                    // without a folder, and a folder still referenced here cannot be deleted while
                    // foreign keys are enforced.
                    table.ForeignKey(
                        name: "FK_Permission_Folders_FolderId",
                        column: x => x.FolderId,
                        principalTable: "Folders",
                        principalColumn: "Id");
                });

            // Profile-owned list of paths. IsSelected is stored per path, so a path can be kept
            // without being active.
            migrationBuilder.CreateTable(
                name: "DirectoryItem",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProfileId = table.Column<int>(type: "INTEGER", nullable: false),
                    DirectoryPath = table.Column<string>(type: "TEXT", nullable: false),
                    IsSelected = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Nothing prevents the same DirectoryPath from appearing twice under one
                    // profile.
                    table.PrimaryKey("PK_DirectoryItem", x => x.Id);
                    // Cascade: deleting a profile removes all of its directory items.
                    table.ForeignKey(
                        name: "FK_DirectoryItem_Profiles_ProfileId",
                        column: x => x.ProfileId,
                        principalTable: "Profiles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Type is stored as an integer and Value is required. SidValue is optional.
            migrationBuilder.CreateTable(
                name: "ExcludeItem",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProfileId = table.Column<int>(type: "INTEGER", nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false),
                    SidValue = table.Column<string>(type: "TEXT", nullable: true),
                    ExcludeDepthLimit = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Keyed only by Id; duplicates of Type and Value within one profile are
                    // allowed.
                    table.PrimaryKey("PK_ExcludeItem", x => x.Id);
                    // Cascade: deleting a profile removes all of its exclude items.
                    table.ForeignKey(
                        name: "FK_ExcludeItem_Profiles_ProfileId",
                        column: x => x.ProfileId,
                        principalTable: "Profiles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // GetNestedGroupMembers is stored on each report row as well as on the profile, so the
            // report keeps its own value even if the profile's setting changes later.
            migrationBuilder.CreateTable(
                name: "Reports",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    ReportCreated = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ProfileId = table.Column<int>(type: "INTEGER", nullable: false),
                    GetNestedGroupMembers = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // State is an integer, and ReportCreated is stored as TEXT like every DateTime
                    // in this schema.
                    table.PrimaryKey("PK_Reports", x => x.Id);
                    // Cascade: deleting a profile removes its reports. AccountData, Folders and
                    // Permission rows are linked only by their unconstrained ReportId columns, so
                    // this cascade does not reach them.
                    table.ForeignKey(
                        name: "FK_Reports_Profiles_ProfileId",
                        column: x => x.ProfileId,
                        principalTable: "Profiles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // EmailTo and ExportPath are required, so a task row cannot be saved with null for
            // either. Mode fields are integers, and StartDate with DailyInterval are both
            // required.
            migrationBuilder.CreateTable(
                name: "Tasks",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProfileId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    ExportFormat = table.Column<int>(type: "INTEGER", nullable: false),
                    ExportPath = table.Column<string>(type: "TEXT", nullable: false),
                    EmailTo = table.Column<string>(type: "TEXT", nullable: false),
                    EmailCc = table.Column<string>(type: "TEXT", nullable: true),
                    EmailIfHaveChanges = table.Column<bool>(type: "INTEGER", nullable: false),
                    EmailToRootOwner = table.Column<bool>(type: "INTEGER", nullable: false),
                    CustomEmailBodyText = table.Column<string>(type: "TEXT", nullable: true),
                    TaskMode = table.Column<int>(type: "INTEGER", nullable: false),
                    TaskUserMode = table.Column<int>(type: "INTEGER", nullable: false),
                    RunAsUsername = table.Column<string>(type: "TEXT", nullable: true),
                    EnableDebugLogging = table.Column<bool>(type: "INTEGER", nullable: false),
                    ExportMode = table.Column<int>(type: "INTEGER", nullable: false),
                    StartDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DailyInterval = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Keyed only by Id; task Name is not unique.
                    table.PrimaryKey("PK_Tasks", x => x.Id);
                    // Cascade: deleting a profile removes its tasks, and through the TaskHistory
                    // foreign key below, their history rows as well.
                    table.ForeignKey(
                        name: "FK_Tasks_Profiles_ProfileId",
                        column: x => x.ProfileId,
                        principalTable: "Profiles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Every column is non-null, including Errors and EmailSentTo, so a run that produced
            // no errors or sent no email must store an empty string.
            migrationBuilder.CreateTable(
                name: "TaskHistory",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TaskId = table.Column<int>(type: "INTEGER", nullable: false),
                    StartTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EmailSentTo = table.Column<string>(type: "TEXT", nullable: false),
                    AuditExportedPath = table.Column<string>(type: "TEXT", nullable: false),
                    Username = table.Column<string>(type: "TEXT", nullable: false),
                    MachineName = table.Column<string>(type: "TEXT", nullable: false),
                    Errors = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Both StartTime and EndTime are required, so a history row is expected to be
                    // written with both values set.
                    table.PrimaryKey("PK_TaskHistory", x => x.Id);
                    // Cascade: deleting a task removes its whole history.
                    table.ForeignKey(
                        name: "FK_TaskHistory_Tasks_TaskId",
                        column: x => x.TaskId,
                        principalTable: "Tasks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Every foreign key column gets its own index, ten in all, matching the ten foreign
            // keys above. These indexes speed up lookups by parent and the row checks SQLite
            // performs on cascades and deletes.
            migrationBuilder.CreateIndex(
                name: "IX_DirectoryItem_ProfileId",
                table: "DirectoryItem",
                column: "ProfileId");

            // Supports finding exclusions by profile and the cascade from Profiles.
            migrationBuilder.CreateIndex(
                name: "IX_ExcludeItem_ProfileId",
                table: "ExcludeItem",
                column: "ProfileId");

            // Supports loading a group's items and the cascade from FilterGroups.
            migrationBuilder.CreateIndex(
                name: "IX_FilterItem_FilterGroupId",
                table: "FilterItem",
                column: "FilterGroupId");

            // Lets children of a folder be found without scanning the whole table, which also
            // matters when a parent delete is checked.
            migrationBuilder.CreateIndex(
                name: "IX_Folders_ParentFolderID",
                table: "Folders",
                column: "ParentFolderID");

            // Used by the cascade from AccountData, which must find every matching permission.
            migrationBuilder.CreateIndex(
                name: "IX_Permission_AccountDataId",
                table: "Permission",
                column: "AccountDataId");

            // Used when checking whether a folder still has permissions before it can be deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Permission_FolderId",
                table: "Permission",
                column: "FolderId");

            // Used when checking whether a filter group is still referenced by a profile.
            migrationBuilder.CreateIndex(
                name: "IX_Profiles_FilterGroupID",
                table: "Profiles",
                column: "FilterGroupID");

            // Supports listing a profile's reports and the cascade from Profiles.
            migrationBuilder.CreateIndex(
                name: "IX_Reports_ProfileId",
                table: "Reports",
                column: "ProfileId");

            // Supports listing a task's runs and the cascade from Tasks.
            migrationBuilder.CreateIndex(
                name: "IX_TaskHistory_TaskId",
                table: "TaskHistory",
                column: "TaskId");

            // Supports listing a profile's tasks and the cascade from Profiles.
            migrationBuilder.CreateIndex(
                name: "IX_Tasks_ProfileId",
                table: "Tasks",
                column: "ProfileId");
        }

        /// <summary>
        /// Drops all twelve tables created by Up. Indexes go with their tables, so no separate
        /// index drops are needed.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Child tables go first, so no table is dropped while another table still holds a
            // foreign key to it.
            migrationBuilder.DropTable(name: "DirectoryItem");

            migrationBuilder.DropTable(name: "ExcludeItem");

            // Dropped before FilterGroups, which it references.
            migrationBuilder.DropTable(name: "FilterItem");

            // Dropped before both of its principals, AccountData and Folders.
            migrationBuilder.DropTable(name: "Permission");

            // Dropped before Tasks, which it references.
            migrationBuilder.DropTable(name: "TaskHistory");

            // Has no foreign keys in either direction, so its place in the order does not matter.
            migrationBuilder.DropTable(name: "UserSettings");

            migrationBuilder.DropTable(name: "AccountData");

            // Its self-reference does not block the drop, because the table is dropped as a whole.
            migrationBuilder.DropTable(name: "Folders");

            // Tasks and Reports must both be gone before Profiles is dropped.
            migrationBuilder.DropTable(name: "Tasks");

            migrationBuilder.DropTable(name: "Reports");

            // Dropped after all four profile-owned tables and before FilterGroups, which it
            // references.
            migrationBuilder.DropTable(name: "Profiles");

            // Last, because FilterItem and Profiles both referenced it.
            migrationBuilder.DropTable(name: "FilterGroups");
        }
    }
}
