/*
 * A migration step maps one JSON document object to a migrated one.
 */
using System.Text.Json.Nodes;

namespace MegabonkLevels;

public delegate JsonObject MigrationStep(JsonObject document);
