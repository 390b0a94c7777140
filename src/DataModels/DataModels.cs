/*
 * Maps five database tables for linq2db so code can query and update them as typed objects: three
 * in the Application database hold background worker files, a file and folder tree with its
 * contents, and report installer packages, and one in the Reports database lists report programs.
 * The classes only declare columns and hold no logic. linq2db builds the SQL from the attributes,
 * and each property's name serves as its column name because no Column attribute gives a Name.
 * FileSystem_EntityContent uses EntityID as its whole primary key, so there is at most one content
 * row per EntityID. ReportInstaller is keyed on Path and Name together, so the same Name may
 * appear under different paths. Length int.MaxValue is what these mappings use for
 * every nvarchar(MAX) column.
 */
using System;
using LinqToDB;
using LinqToDB.Mapping;

namespace DataModels
{
	/// <summary>
	/// 背景工作檔案
	/// </summary>
	[Table(Database="Application", Name="BackgroundWorkerFile")]
	class Application_BackgroundWorkerFile
	{
		/// <summary>
		/// 檔名
		/// </summary>
		[Column     (Length=200), PrimaryKey, NotNull] public string    FileName        { get; set; } // nvarchar(200)
		/// <summary>
		/// 檔案雜湊碼
		/// </summary>
		[Column     (Length=200), Nullable] public string    FileHash        { get; set; } // nvarchar(200)
		/// <summary>
		/// 檔案大小
		/// </summary>
		[Column, Nullable] public int?     FileSize        { get; set; } // int
		/// <summary>
		/// 檔案副檔名
		/// </summary>
		[Column     (Length=50), Nullable] public string    FileExtension   { get; set; } // nvarchar(50)
		/// <summary>
		/// 檔案版本
		/// </summary>
		[Column     (Length=50), Nullable] public string    FileVersion     { get; set; } // nvarchar(50)
		/// <summary>
		/// 檔案內容
		/// </summary>
		[Column      (Length=int.MaxValue), Nullable] public string    FileData        { get; set; } // nvarchar(MAX)
		/// <summary>
		/// 建立日期
		/// </summary>
		[Column, Nullable] public DateTime? CreatedOn       { get; set; } // datetime
		/// <summary>
		/// 建立者
		/// </summary>
		[Column, Nullable] public Guid?     CreatedBy       { get; set; } // uniqueidentifier
		/// <summary>
		/// 修改日期
		/// </summary>
		[Column, Nullable] public DateTime? ModifiedOn      { get; set; } // datetime
		/// <summary>
		/// 修改者
		/// </summary>
		[Column, Nullable] public Guid?     ModifiedBy      { get; set; } // uniqueidentifier
	}

	/// <summary>
	/// 檔案目錄
	/// </summary>
	[Table(Database="Application", Name="FileSystem_Entity")]
	class Application_FileSystem_Entity
	{
		/// <summary>
		/// 檔案目錄 ID
		/// </summary>
		[Column, PrimaryKey, Identity] public int       EntityID         { get; set; } // int
		/// <summary>
		/// 母檔案目錄 ID
		/// </summary>
		[Column, Nullable] public int?      ParentID         { get; set; } // int
		/// <summary>
		/// 軟體包 ID
		/// </summary>
		[Column, Nullable] public int?      PackageID        { get; set; } // int
		/// <summary>
		/// 軟體包發行 ID
		/// </summary>
		[Column, Nullable] public int?      ReleaseID        { get; set; } // int
		/// <summary>
		/// 類型: ROOT, FOLDER, FILE
		/// </summary>
		[Column     (Length=50), Nullable] public string   Type             { get; set; } // nvarchar(50)
		/// <summary>
		/// 名稱
		/// </summary>
		[Column     (Length=100), Nullable] public string     Name             { get; set; } // nvarchar(100)
		/// <summary>
		/// 檔案雜湊碼
		/// </summary>
		[Column     (Length=34), Nullable] public string     Hash             { get; set; } // nchar(34)
		/// <summary>
		/// 檔案大小
		/// </summary>
		[Column, Nullable] public long?     Size             { get; set; } // bigint
		/// <summary>
		/// MaterializedPath is a separate column from Path below and holds at most 200 characters,
		/// against 1000 for Path. The Nullable attribute lets linq2db write NULL when the property
		/// is left unset.
		/// </summary>
		[Column     (Length=200), Nullable] public string   MaterializedPath { get; set; } // nvarchar(200)
		/// <summary>
		/// 路徑
		/// </summary>
		[Column     (Length=1000), Nullable] public string     Path             { get; set; } // nvarchar(1000)
		/// <summary>
		/// 建立日期
		/// </summary>
		[Column, Nullable] public DateTime? CreatedOn        { get; set; } // datetime
		/// <summary>
		/// 修改日期
		/// </summary>
		[Column, Nullable] public DateTime? ModifiedOn       { get; set; } // datetime
	}

	/// <summary>
	/// 檔案目錄內容
	/// </summary>
	[Table(Database="Application", Name="FileSystem_EntityContent")]
	class Application_FileSystem_EntityContent
	{
		/// <summary>
		/// 檔案目錄 ID
		/// </summary>
		[Column, PrimaryKey, NotNull] public int       EntityID   { get; set; } // int
		/// <summary>
		/// 檔案內容
		/// </summary>
		[Column      (Length=int.MaxValue), Nullable] public string   Data       { get; set; } // nvarchar(MAX)
		/// <summary>
		/// 建立日期
		/// </summary>
		[Column, Nullable] public DateTime? CreatedOn  { get; set; } // datetime
		/// <summary>
		/// 修改日期
		/// </summary>
		[Column, Nullable] public DateTime? ModifiedOn { get; set; } // datetime
	}

	/// <summary>
	/// 報表計算程式安裝檔
	/// </summary>
	[Table(Database="Application", Name="ReportInstaller")]
	class Application_ReportInstaller
	{
		/// <summary>
		/// 路徑
		/// </summary>
		[Column     (Length=100), PrimaryKey, NotNull] public string  Path          { get; set; } // nvarchar(100)
		/// <summary>
		/// 名稱
		/// </summary>
		[Column     (Length=100), PrimaryKey, NotNull] public string  Name          { get; set; } // nvarchar(100)
		/// <summary>
		/// 副檔名
		/// </summary>
		[Column     (Length=100), Nullable] public string Extension     { get; set; } // nvarchar(100)
		/// <summary>
		/// 檔案雜湊碼
		/// </summary>
		[Column     (Length=100), Nullable] public string Hash          { get; set; } // nvarchar(100)
		/// <summary>
		/// 版本
		/// </summary>
		[Column     (Length=50), Nullable] public string Version       { get; set; } // nvarchar(50)
		/// <summary>
		/// 檔案大小
		/// </summary>
		[Column, Nullable] public long?  Size          { get; set; } // bigint
		/// <summary>
		/// 描述
		/// </summary>
		[Column     (Length=1000), Nullable] public string Description   { get; set; } // nvarchar(1000)
		/// <summary>
		/// 資料
		/// </summary>
		[Column      (Length=int.MaxValue), Nullable] public string Data          { get; set; } // nvarchar(MAX)
		/// <summary>
		/// 上傳路徑
		/// </summary>
		[Column     (Length=200), Nullable] public string UploadPath    { get; set; } // nvarchar(200)
		/// <summary>
		/// 建立日期
		/// </summary>
		[Column, Nullable] public DateTime? CreatedOn     { get; set; } // datetime
		/// <summary>
		/// 建立者
		/// </summary>
		[Column, Nullable] public Guid?  CreatedBy     { get; set; } // uniqueidentifier
		/// <summary>
		/// 修改日期
		/// </summary>
		[Column, Nullable] public DateTime? ModifiedOn    { get; set; } // datetime
		/// <summary>
		/// 修改者
		/// </summary>
		[Column, Nullable] public Guid?  ModifiedBy    { get; set; } // uniqueidentifier
	}

	/// <summary>
	/// 自訂程式清單
	/// </summary>
	[Table(Database="Reports", Name="L_Reports")]
	class Reports_L_Reports
	{
		/// <summary>
		/// ID
		/// </summary>
		[Column, PrimaryKey, NotNull] public Guid    ID                    { get; set; } // uniqueidentifier
		/// <summary>
		/// IDNew is a nullable uniqueidentifier that sits beside the non-null key ID. Only ID
		/// carries PrimaryKey, so linq2db's Update and Delete match rows by ID alone and treat
		/// IDNew as ordinary data.
		/// </summary>
		[Column, Nullable] public Guid?    IDNew                 { get; set; } // uniqueidentifier
		/// <summary>
		/// 分類
		/// </summary>
		[Column     (Length=200), Nullable] public string  Category              { get; set; } // nvarchar(200)
		/// <summary>
		/// 名稱
		/// </summary>
		[Column     (Length=200), Nullable] public string  Name                  { get; set; } // nvarchar(200)
		/// <summary>
		/// 標題
		/// </summary>
		[Column     (Length=1000), Nullable] public string  Caption               { get; set; } // nvarchar(1000)
		/// <summary>
		/// 描述
		/// </summary>
		[Column     (Length=4000), Nullable] public string  Description           { get; set; } // nvarchar(4000)
		/// <summary>
		/// 類別
		/// </summary>
		[Column     (Length=100), Nullable] public string  Type                  { get; set; } // nvarchar(100)
		/// <summary>
		/// 程序 IP 編號
		/// </summary>
		[Column     (Length=256), Nullable] public string  ProgID                { get; set; } // varchar(256)
		/// <summary>
		/// 資料程序
		/// </summary>
		[Column     (Length=256), Nullable] public string  DataProc              { get; set; } // varchar(256)
		/// <summary>
		/// 啟用
		/// </summary>
		[Column, Nullable] public bool?    Active                { get; set; } // bit
		/// <summary>
		/// ReportParamaterSample
		/// </summary>
		[Column      (Length=int.MaxValue), Nullable] public string  ReportParamaterSample { get; set; } // nvarchar(MAX)
		/// <summary>
		/// IsScreen
		/// </summary>
		[Column, Nullable] public bool?    IsScreen              { get; set; } // bit
		/// <summary>
		/// IsClient
		/// </summary>
		[Column, Nullable] public bool?    IsClient              { get; set; } // bit
		/// <summary>
		/// IsNet5
		/// </summary>
		[Column, Nullable] public bool?    IsNet5                { get; set; } // bit
		/// <summary>
		/// HighAvailability is a bool?, like the other bit flags here. A stored NULL therefore
		/// reads as null rather than false, and callers testing it must decide how null counts.
		/// </summary>
		[Column, Nullable] public bool?    HighAvailability      { get; set; } // bit
		/// <summary>
		/// 允許使用 Excel 功能
		/// </summary>
		[Column, Nullable] public bool?    AllowExcel            { get; set; } // bit
		/// <summary>
		/// TypeSign is a nullable int read straight from the column. The mapping puts no range on
		/// it and attaches no meaning to it.
		/// </summary>
		[Column, Nullable] public int?     TypeSign              { get; set; } // int
		/// <summary>
		/// Settings is nvarchar(MAX), so the text has no fixed cap in this mapping.
		/// </summary>
		[Column      (Length=int.MaxValue), Nullable] public string  Settings              { get; set; } // nvarchar(MAX)
		/// <summary>
		/// 產出說明
		/// </summary>
		[Column     (Length=4000), Nullable] public string  Note                  { get; set; } // nvarchar(4000)
		/// <summary>
		/// TimeOut is a nullable int with no unit or default in the mapping, so it comes back as
		/// null when the row stores none.
		/// </summary>
		[Column, Nullable] public int?     TimeOut               { get; set; } // int
		/// <summary>
		/// This class has CreatedOn and CreatedBy but no ModifiedOn or ModifiedBy, so linq2db reads
		/// and writes no modification details for report rows.
		/// </summary>
		[Column, Nullable] public DateTime? CreatedOn             { get; set; } // datetime
		/// <summary>
		/// CreatedBy is kept as Guid?, so a row with no creator maps to null rather than
		/// Guid.Empty.
		/// </summary>
		[Column, Nullable] public Guid?    CreatedBy             { get; set; } // uniqueidentifier
	}

}
