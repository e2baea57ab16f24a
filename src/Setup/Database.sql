-- The database of SyvonixVista at version 5.3.1.0, as the service finds it before it upgrades it:
-- the tables and columns that the upgrade reads or alters before it creates them.
CREATE TABLE [AV_DatabaseVersion] ([Version] nvarchar(50), [DateLastModified] float, [DateOfUpdate] float)
GO
INSERT INTO [AV_DatabaseVersion] ([Version], [DateLastModified], [DateOfUpdate]) VALUES ('5.3.1.0', 0, 0)
GO
CREATE TABLE [AV_Servers] ([ServerId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED, [ServerName] nvarchar(255), [Version] nvarchar(50))
GO
CREATE TABLE [AV_Users] ([UserId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED)
GO
CREATE TABLE [AV_Groups] ([GroupId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED)
GO
CREATE TABLE [AV_GroupSurveyPackages] ([GroupId] [int], [SurveyId] [int], [UserId] [int], [WaveIds] nvarchar(255), [AllowedWaveIds] nvarchar(255))
GO
CREATE TABLE [AV_Companies] ([CompanyId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED)
GO
CREATE TABLE [AV_Rights] ([RightId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED, [RightName] nvarchar(255))
GO
CREATE TABLE [AV_Settings] ([SettingId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED)
GO
CREATE TABLE [AV_Language] ([LanguageId] [int])
GO
CREATE TABLE [AV_Translation] ([TranslationKey] nvarchar(255), [LanguageId] [int], [TranslationGroupId] [int], [TranslationCaption] ntext, [TranslationVersion] [int], [IsCustomized] bit, [PlugInId] [int])
GO
CREATE TABLE [AV_Menus] ([MenuId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED, [MenuOrder] [int], [ParentId] [int], [MenuType] [int], [Name] nvarchar(255), [TranslationKey] nvarchar(255), [Action] nvarchar(255), [isChecked] bit, [isDisabled] bit, [Mnemonic] nvarchar(50), [ShortCut] nvarchar(50), [IconSrc] nvarchar(255), [ToolTipTransKey] nvarchar(255), [isInToolBar] bit, [isContainSubMenu] bit, [isAdminOnly] bit, [AsPlugIn] bit, [AddSeparatorAfter] bit)
GO
CREATE TABLE [AV_ScriptKeyWords] ([KeyWordId] [int], [ToolTipTranslationKey] nvarchar(255), [KeyWordType] [int], [KeyWordVersion] [int], [KeyWordCaption] nvarchar(255), [KeyWordInsertion] nvarchar(255), [LanguageId] [int])
GO
CREATE TABLE [AV_Surveys] ([SurveyId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED, [Name] nvarchar(255), [Description] ntext, [IsInverted] bit, [IsZoomAccess] bit, [ZoomLink] nvarchar(255), [UseShortcutInTree] bit, [UseShortcutInTable] bit)
GO
CREATE TABLE [AV_Survey_Categories] ([CategoryId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED, [Name] nvarchar(255), [Order] [int], [Type] [int], [Path] nvarchar(255), [SurveyId] [int])
GO
CREATE TABLE [AV_Survey_Variables] ([VariableId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED, [SurveyId] [int], [Shortcut] nvarchar(255))
GO
CREATE TABLE [AV_Tasks] ([TaskId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED, [SurveyId] [int], [Type] [int], [Parameters] ntext, [StartHour] float, [EveryType] [int], [EveryValue] [int], [FolderId] [int], [FolderContentId] [int], [PID] [int])
GO
CREATE TABLE [AV_TabStyles] ([TabStyleId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED, [TabStyleName] nvarchar(255), [Definition] ntext, [Version] [int], [ApplyTo] [int], [UserId] [int], [CreationDate] float, [UpdatedBy] [int], [UpdateDate] float, [isDeleted] bit NOT NULL DEFAULT (0))
GO
CREATE TABLE [AV_FolderContent] ([FolderContentId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED, [FolderContentType] [int], [Version] [int])
GO
CREATE TABLE [AV_ChartTemplates] ([ChartTemplateId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED, [Name] nvarchar(255), [Definition] ntext, [Source] [int], [SourceEngine] [int], [ApplyTo] [int], [UserId] [int], [CreationDate] float, [UpdatedBy] [int], [UpdateDate] float)
GO
CREATE TABLE [AV_Package_RemovedItems] ([PackageId] [int])
GO
