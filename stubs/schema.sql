-- Stand-in for the platform's tables that the packages read, in their plainest form.
CREATE TABLE "SysWorkspace" ("Id" uuid PRIMARY KEY, "Name" text NOT NULL);
INSERT INTO "SysWorkspace" ("Id", "Name") VALUES (gen_random_uuid(), 'Default');
CREATE TABLE "SysPackage" ("Id" uuid PRIMARY KEY, "Name" text, "SysWorkspaceId" uuid REFERENCES "SysWorkspace");
CREATE TABLE "SysSchema" ("Id" uuid PRIMARY KEY, "UId" uuid NOT NULL, "Name" text, "ManagerName" text,
	"MetaData" bytea, "ParentId" uuid, "SysPackageId" uuid REFERENCES "SysPackage");
CREATE VIEW "VwProcessLib" AS
	SELECT "UId", "Name" FROM "SysSchema" WHERE "ManagerName" = 'ProcessSchemaManager';
