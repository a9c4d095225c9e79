using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TransLens.Plugin.BergamotTranslatorPlugin;

// =========================================================================
// GCS models.json schema
// =========================================================================

/// <summary>
/// 对应 GCS 上游 models.json 的根对象。
/// </summary>
internal record GcsModelsRoot(
    string BaseUrl,
    Dictionary<string, List<GcsModel>> Models);

// =========================================================================
// 模型清单（本地安装元数据）
// =========================================================================

/// <summary>
/// 模型安装到本地磁盘时写入的 manifest.json 结构。
/// </summary>
internal record BergamotModelMetadata(
    string LanguagePair,
    string Architecture,
    string ReleaseStatus,
    string SourceLanguage,
    string TargetLanguage,
    DateTimeOffset CreatedAtUtc,
    IReadOnlyList<BergamotModelAssetMetadata> Files);

/// <summary>
/// manifest.json 中单个文件资产的元数据。
/// </summary>
internal record BergamotModelAssetMetadata(
    string FileKind,
    string ModelPath,
    string FileName,
    long Size,
    string Sha256,
    long? ExpectedSize,
    string? ExpectedHash);

// =========================================================================
// GCS models.json 模型定义
// =========================================================================

/// <summary>
/// 单个语言对的模型配置（来自 GCS models.json）。
/// </summary>
internal record GcsModel(
    string Architecture,
    string ReleaseStatus,
    string SourceLanguage,
    string TargetLanguage,
    GcsModelFiles Files);

/// <summary>
/// 模型引用的所有文件（来自 GCS models.json）。
/// </summary>
internal record GcsModelFiles(
    GcsModelFile Model,
    GcsModelFile LexicalShortlist,
    GcsModelFile Vocab,
    GcsModelFile SrcVocab,
    GcsModelFile TrgVocab);

/// <summary>
/// models.json 中单个文件的引用：相对 BaseUrl 的路径（.gz 为压缩存放）及解压后的大小与 SHA-256。
/// </summary>
internal record GcsModelFile(
    string Path,
    long? UncompressedSize,
    string? UncompressedHash);
