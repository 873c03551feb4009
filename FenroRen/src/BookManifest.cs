/*
 * Declares plain data classes that System.Text.Json maps to and from JSON, each property bound to
 * a camelCase key by its attribute. BookManifest describes one book, GameManifest lists a book's
 * games as GameItem entries, OnlineConfig holds server and catalog locations, and AudioManifest
 * records audio items and whether each was downloaded. String properties without an initializer
 * stay null when their key is absent from the JSON.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace FenroRen
{
    public class BookManifest
    {
        /// <summary>
        /// BookId and BookTitle start empty, so a manifest that omits those keys still yields
        /// non-null strings.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("bookId")]
        public string BookId { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("bookTitle")]
        public string BookTitle { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("format")]
        public string Format { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("entitlementId")]
        public string EntitlementId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("subjectTitle")]
        public string SubjectTitle { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("subjectId")]
        public string SubjectId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("bookType")]
        public string BookType { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("payloadSha256")]
        public string PayloadSha256 { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("coverUrl")]
        public string CoverUrl { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("coverPath")]
        public string CoverPath { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("cover")]
        public string Cover { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("imageUrl")]
        public string ImageUrl { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("imagePath")]
        public string ImagePath { get; set; }

        /// <summary>
        /// Excluded from serialization, so it is never read from or written to the manifest JSON
        /// and must be set in code after loading.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string File { get; set; }

        /// <summary>
        /// Also ignored by the serializer; its value exists only in memory and starts as false.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool HasGames { get; set; }
    }

    public class GameManifest
    {
        [System.Text.Json.Serialization.JsonPropertyName("format")]
        public string Format { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("bookId")]
        public string BookId { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("bookTitle")]
        public string BookTitle { get; set; }

        /// <summary>
        /// Initialized so a manifest without a games key deserializes to an empty list rather than
        /// null.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("games")]
        public List<GameItem> Games { get; set; } = new List<GameItem>();
    }

    public class GameItem
    {
        /// <summary>
        /// Both id and gameId are mapped separately; the serializer fills whichever keys the JSON
        /// contains and leaves the other null.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("gameId")]
        public string GameId { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("title")]
        public string Title { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("folder")]
        public string Folder { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("entryExe")]
        public string EntryExe { get; set; }
    }

    public class OnlineConfig
    {
        [System.Text.Json.Serialization.JsonPropertyName("baseUrl")]
        public string BaseUrl { get; set; } = "";

        /// <summary>
        /// Defaults to a relative path when the config omits it, while BaseUrl and CatalogUrl start
        /// empty.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("catalogPath")]
        public string CatalogPath { get; set; } = "catalog/catalog.json";

        [System.Text.Json.Serialization.JsonPropertyName("catalogUrl")]
        public string CatalogUrl { get; set; } = "";
    }

    public class AudioManifest
    {
        [System.Text.Json.Serialization.JsonPropertyName("scanned")]
        public bool Scanned { get; set; }

        /// <summary>
        /// An empty list when the items key is absent, and Scanned stays false unless the JSON sets
        /// it.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("items")]
        public List<AudioItem> Items { get; set; } = new List<AudioItem>();
    }

    public class AudioItem
    {
        [System.Text.Json.Serialization.JsonPropertyName("originalUrl")]
        public string OriginalUrl { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("resolvedUrl")]
        public string ResolvedUrl { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("fileName")]
        public string FileName { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("downloaded")]
        public bool Downloaded { get; set; }
    }
}
