/*
 * Pairs an inferred field kind with the source that produced it.
 */
namespace NetReporter.Template.DataContract;

internal readonly record struct KindEvidence(DataFieldKind Kind, DataFieldKindSource Source);
