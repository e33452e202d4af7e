/*
 * Defines how the application reaches its People registry and what that registry offers by
 * default. Callers ask PeopleRegistryProvider.GetAsync, which runs the Source delegate the
 * application assigned and hands back its IPeopleRegistry task. PeopleRegistryBase gives the
 * registry's operations virtual defaults, so a concrete registry overrides only the members it
 * actually stores. PersonKitMatch holds one kit link and builds the text shown for it,
 * PersonTreeEntry holds one ancestor, and PersonMatchFacts is an empty holder. Source must be set
 * before the first GetAsync call, or that call throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace DatabaseCore.People
{
    // The People registry the application resolves through PeopleRegistryProvider;
    // PeopleRegistryBase holds its default members.
    public interface IPeopleRegistry
    {
    }

    // Match facts of a person; none are recorded yet.
    public class PersonMatchFacts
    {
    }

    // Resolves the People registry on demand through a source the application sets.
    public static class PeopleRegistryProvider
    {
        /// <summary>
        /// Static and shared by every caller in the process, and read again on each GetAsync call.
        /// Reassigning it redirects later calls, while tasks already handed out keep whatever
        /// registry they produced. The delegate alone decides whether each call builds a new
        /// registry or returns one shared instance.
        /// </summary>
        public static Func<Task<IPeopleRegistry>> Source { get; set; }

        /// <summary>
        /// The throw expression runs inside this non-async method, so a null Source raises
        /// InvalidOperationException at the call itself rather than inside a returned task. A
        /// delegate that throws synchronously surfaces the same way. Otherwise the delegate's own
        /// task is returned unchanged.
        /// </summary>
        public static Task<IPeopleRegistry> GetAsync() => (Source ?? throw new InvalidOperationException("PeopleRegistryProvider.Source has not been set by the application."))();
    }

    // One kit a person is linked to, with this person's shared DNA with that kit and the
    // relationship / side / group / note recorded for the link.
    public class PersonKitMatch
    {
        /// <summary>
        /// Starts as an empty string so display code never sees null here. The string properties
        /// below default to null instead, and Detail drops them when null or blank.
        /// </summary>
        public string KitName { get; set; } = string.Empty;
        /// <summary>
        /// Total shared centimorgans. SharedDisplay formats it with "#,0.#" in the current culture:
        /// 1234.56 shows as "1,234.6 cM" under an English culture and 1234.0 as "1,234 cM", because
        /// the optional digit disappears when it is zero.
        /// </summary>
        public double SharedCm { get; set; }
        public int Segments { get; set; }
        /// <summary>
        /// Appears in Detail only when it is above zero and Segments is two or more.
        /// </summary>
        public double LargestSegment { get; set; }
        public string Relationship { get; set; }
        public string Side { get; set; }
        public string Group { get; set; }
        public string Note { get; set; }

        // 'SharedCm' with group separators and the unit suffix.
        public string SharedDisplay => SharedCm.ToString("#,0.#", CultureInfo.CurrentCulture) + " cM";

        /// <summary>
        /// Joins the segment text and the non-blank extras with " · ". For example, Segments 3,
        /// LargestSegment 42.5, Relationship "2nd cousin", Side " Paternal ", Group null and Note
        /// "" give "3 segments, longest 42.5 cM · 2nd cousin · Paternal" under an English culture.
        /// When nothing is set, the result is an empty string.
        /// </summary>
        public string Detail
        {
            get
            {
                var parts = new List<string>();
                // A zero or negative count adds no segment text at all. The "+" binds inside the
                // false branch of the conditional, so the longest-segment suffix attaches only to
                // the plural text. Segments 1 with LargestSegment 20 gives just "1 segment".
                if (Segments > 0)
                    parts.Add(Segments == 1 ? "1 segment" : $"{Segments} segments" + (LargestSegment > 0 ? ", longest " + LargestSegment.ToString("#,0.#", CultureInfo.CurrentCulture) + " cM" : ""));
                // The array literal fixes the output order as Relationship, Side, Group, Note,
                // whatever order the properties were set in.
                foreach (var extra in new[] { Relationship, Side, Group, Note })
                {
                    // Skipping null, empty and whitespace-only values keeps the output free of
                    // empty pieces such as "a ·  · b". Only the added copy is trimmed; the
                    // property keeps its stored value.
                    if (!string.IsNullOrWhiteSpace(extra)) parts.Add(extra.Trim());
                }
                // With no parts this returns "", and with one part no separator appears.
                return string.Join(" · ", parts);
            }
        }
    }

    // Default People registry: queries return empty results and writes throw
    // NotSupportedException until a concrete registry overrides them.
    public abstract class PeopleRegistryBase : IPeopleRegistry
    {
        /// <summary>
        /// Builds the exception without throwing it. Each write member throws it from its own
        /// expression body, passing nameof of itself, so the message names the exact member that
        /// was called. These members are not async, so the exception leaves at the call and never
        /// sits in a Task. Code that only stores the Task for later still fails at the call.
        /// </summary>
        static System.NotSupportedException NotYet(string method)
            => new System.NotSupportedException(method + " has not been moved to GDAT yet.");

        // ── Persons ──────────────────────────────────────────────────────────
        public virtual Task<string> AddPerson(DNA_Person person) =>
            throw NotYet(nameof(AddPerson));
        public virtual Task UpdatePerson(DNA_Person person) =>
            throw NotYet(nameof(UpdatePerson));
        public virtual Task DeletePerson(string personGuid) =>
            throw NotYet(nameof(DeletePerson));
        /// <summary>
        /// The default answers null, so callers must treat a missing person as null rather than
        /// expect an exception.
        /// </summary>
        public virtual Task<DNA_Person?> GetPerson(string personGuid) =>
            Task.FromResult<DNA_Person?>(null);
        /// <summary>
        /// Read defaults allocate a fresh empty collection on each call. A caller may add to the
        /// result without changing what the next call returns, and enumerating needs no null check.
        /// </summary>
        public virtual Task<List<DNA_Person>> FindPersonsByName(string displayName) =>
            Task.FromResult(new List<DNA_Person>());
        public virtual Task<List<DNA_Person>> GetAllPersons() =>
            Task.FromResult(new List<DNA_Person>());
        public virtual Task SetPrimaryKit(string personGuid, string kitGuid) =>
            throw NotYet(nameof(SetPrimaryKit));
        public virtual Task<List<DNA_Person>> SearchPersons(string nameFilter) =>
            Task.FromResult(new List<DNA_Person>());

        // GEDCOM-imported persons grouped by origin source name.
        public virtual Task<List<PersonSourceCount>> GetGedcomPersonSources() =>
            Task.FromResult(new List<PersonSourceCount>());
        public virtual Task<List<DNA_Person>> GetPersonsBySource(string source) =>
            Task.FromResult(new List<DNA_Person>());

        // ── Kit links ────────────────────────────────────────────────────────
        public virtual Task LinkKitToPerson(string personGuid, string company, string kitGuid, string kitName) =>
            throw NotYet(nameof(LinkKitToPerson));
        /// <summary>
        /// Takes the identifier of the person-kit link row, whereas UnlinkKitByGuid below takes the
        /// kit's own guid. Passing one kind of guid to the other member addresses a different
        /// record.
        /// </summary>
        public virtual Task UnlinkKit(string personKitGuid) =>
            throw NotYet(nameof(UnlinkKit));
        public virtual Task UnlinkKitByGuid(string kitGuid) =>
            throw NotYet(nameof(UnlinkKitByGuid));
        public virtual Task<List<DNA_PersonKit>> GetKitsForPerson(string personGuid) =>
            Task.FromResult(new List<DNA_PersonKit>());
        /// <summary>
        /// Built with the default string comparer, so membership tests against this set are ordinal
        /// and case-sensitive.
        /// </summary>
        public virtual Task<HashSet<string>> GetLinkedKitGuids() =>
            Task.FromResult(new HashSet<string>());

        // ── Match links ──────────────────────────────────────────────────────
        public virtual Task LinkMatchToPerson(string personGuid, string matchGuid, string company) =>
            throw NotYet(nameof(LinkMatchToPerson));
        /// <summary>
        /// Takes the person-match link identifier, not the person and match guids that
        /// LinkMatchToPerson takes.
        /// </summary>
        public virtual Task UnlinkMatch(string personMatchGuid) =>
            throw NotYet(nameof(UnlinkMatch));
        // Ancestors of 'personGuid' gathered across their kits.
        public virtual Task<List<PersonTreeEntry>> GetGatheredTreeForPerson(string personGuid, int generations) =>
            Task.FromResult(new List<PersonTreeEntry>());
        /// <summary>
        /// Returns a new, empty PersonMatchFacts rather than null, so callers can use the result
        /// directly.
        /// </summary>
        public virtual Task<PersonMatchFacts> GetMatchFactsForPerson(string personGuid) =>
            Task.FromResult(new PersonMatchFacts());
        // All match edges for a person.
        public virtual Task<List<DNA_PersonMatch>> GetMatchesForPerson(string personGuid) =>
            Task.FromResult(new List<DNA_PersonMatch>());
        // Every linked match with the person it is bound to.
        public virtual Task<List<MatchPersonBindingRow>> GetMatchPersonBindings(string kitGuid) =>
            Task.FromResult(new List<MatchPersonBindingRow>());
        /// <summary>
        /// The default comparer is ordinal and case-sensitive. An empty map makes every lookup
        /// miss, so callers should use TryGetValue; the indexer would throw KeyNotFoundException.
        /// </summary>
        public virtual Task<Dictionary<string, string>> GetKitGuidToPersonNameMap() =>
            Task.FromResult(new Dictionary<string, string>());

        // ── Manual matches ───────────────────────────────────────────────────
        public virtual Task<string> AddManualMatch(Manual_Match m) =>
            throw NotYet(nameof(AddManualMatch));
        public virtual Task UpdateManualMatch(Manual_Match m) =>
            throw NotYet(nameof(UpdateManualMatch));
        public virtual Task DeleteManualMatch(string manualMatchGuid) =>
            throw NotYet(nameof(DeleteManualMatch));
        public virtual Task<List<Manual_Match>> GetManualMatchesForKit(string kitGuid) =>
            Task.FromResult(new List<Manual_Match>());

        /// <summary>
        /// The per-person twin of GetManualMatchesForKit. Both default to an empty list, so an
        /// unknown key and a key with no manual matches look the same.
        /// </summary>
        public virtual Task<List<Manual_Match>> GetManualMatchesForPerson(string personGuid) =>
            Task.FromResult(new List<Manual_Match>());

        // ── Surname variant pool ─────────────────────────────────────────────
        public virtual Task<List<Surname_Variant>> GetAllSurnameVariants() =>
            Task.FromResult(new List<Surname_Variant>());
        public virtual Task<int> RecordSurnameVariantsAsync(IEnumerable<string> rawSurnames, string? source) =>
            throw NotYet(nameof(RecordSurnameVariantsAsync));
        /// <summary>
        /// Results come back as a named tuple, so callers read Personas, Partners and Unchanged by
        /// name. The progress reporter is optional and defaults to null.
        /// </summary>
        public virtual Task<(int Personas, int Partners, int Unchanged)> NormalizePersonNamesAsync(System.IProgress<string>? progress = null) =>
            throw NotYet(nameof(NormalizePersonNamesAsync));
        public virtual Task AddRelationship(DNA_PersonRelationship relationship) =>
            throw NotYet(nameof(AddRelationship));
        public virtual Task UpdateRelationship(DNA_PersonRelationship relationship) =>
            throw NotYet(nameof(UpdateRelationship));
        public virtual Task DeleteRelationship(string relationshipGuid) =>
            throw NotYet(nameof(DeleteRelationship));
        public virtual Task<List<DNA_PersonRelationship>> GetAllRelationships() =>
            Task.FromResult(new List<DNA_PersonRelationship>());
        public virtual Task<List<DNA_PersonRelationship>> GetRelationshipsForPerson(string personGuid) =>
            Task.FromResult(new List<DNA_PersonRelationship>());
        public virtual Task<List<DNA_PersonRelationship>> GetParents(string personGuid) =>
            Task.FromResult(new List<DNA_PersonRelationship>());
        public virtual Task<List<DNA_PersonRelationship>> GetChildren(string personGuid) =>
            Task.FromResult(new List<DNA_PersonRelationship>());
        public virtual Task<List<PersonListItem>> GetPersonListWithCounts() =>
            Task.FromResult(new List<PersonListItem>());
        public virtual Task<List<MergeCandidateItem>> FindMergeCandidates(string personGuid) =>
            Task.FromResult(new List<MergeCandidateItem>());
        public virtual Task MergePersons(string keepPersonGuid, string mergePersonGuid, string? newDisplayName = null) =>
            throw NotYet(nameof(MergePersons));
        public virtual Task<List<DuplicateGroup>> FindDuplicatesByName() =>
            Task.FromResult(new List<DuplicateGroup>());
        public virtual Task<List<RelationshipDisplayItem>> GetRelationshipDisplayItems(string personGuid) =>
            Task.FromResult(new List<RelationshipDisplayItem>());
        public virtual Task<List<DNA_Person>> SearchPersonsExcluding(string nameFilter, string excludePersonGuid) =>
            Task.FromResult(new List<DNA_Person>());
        /// <summary>
        /// Answers false, which agrees with GetAllPersons returning an empty list in the same
        /// default.
        /// </summary>
        public virtual Task<bool> HasAnyPersons() => Task.FromResult(false);
        public virtual Task<int> ImportKitsAsPersons(List<DNA_Kits> kits) =>
            throw NotYet(nameof(ImportKitsAsPersons));
        /// <summary>
        /// The optional two-int progress callback defaults to null. The same shape recurs on both
        /// tree imports and on SyncGedcomTreeToPersons.
        /// </summary>
        public virtual Task<int> ImportMatchesAsPersons(List<MatchImportRow> matches, System.Action<int, int>? onProgress = null) =>
            throw NotYet(nameof(ImportMatchesAsPersons));
        public virtual Task<int> ImportRelationshipsFromTree(List<Ancestry_matchTrees> treePersons, string sourceName, System.Action<int, int>? onProgress = null) =>
            throw NotYet(nameof(ImportRelationshipsFromTree));
        public virtual Task<int> ImportRelationshipsFromDGIndividuals(List<DGIndividual> individuals, string sourceName, System.Action<int, int>? onProgress = null) =>
            throw NotYet(nameof(ImportRelationshipsFromDGIndividuals));
        public virtual Task<string> EnsureGedcomPersonGuid(int treeId, DGIndividual ind, string sourceName) =>
            throw NotYet(nameof(EnsureGedcomPersonGuid));
        /// <summary>
        /// Reports its outcome as four named counts: New, Enriched, Links and Skipped.
        /// </summary>
        public virtual Task<(int New, int Enriched, int Links, int Skipped)> SyncGedcomTreeToPersons(int treeId, string sourceName, List<DGIndividual> individuals, System.Action<int, int>? onProgress = null) =>
            throw NotYet(nameof(SyncGedcomTreeToPersons));
        public virtual Task AssignTreeToKit(string kitGuid, string company, string treeSource, int treeId, string? sourceKitGuid, string? notes) =>
            throw NotYet(nameof(AssignTreeToKit));
        /// <summary>
        /// A null result means the kit has no tree assignment. Callers must check for null before
        /// reading the assignment.
        /// </summary>
        public virtual Task<Kit_TreeAssignment?> GetTreeAssignmentForKit(string kitGuid) =>
            Task.FromResult<Kit_TreeAssignment?>(null);
        public virtual Task<List<Kit_TreeAssignment>> GetAllTreeAssignments() =>
            Task.FromResult(new List<Kit_TreeAssignment>());

        // Multi-tree assignments per kit.
        public virtual Task<List<Kit_EnrichmentTree>> GetEnrichmentTreesForKit(string kitGuid) =>
            Task.FromResult(new List<Kit_EnrichmentTree>());
        public virtual Task<int> AddEnrichmentTree(string kitGuid, string treeSource, int treeId, string? sourceKitGuid = null, string? notes = null) =>
            throw NotYet(nameof(AddEnrichmentTree));
        public virtual Task RemoveEnrichmentTree(int id) =>
            throw NotYet(nameof(RemoveEnrichmentTree));
        public virtual Task RemoveEnrichmentTreesForKit(string kitGuid) =>
            throw NotYet(nameof(RemoveEnrichmentTreesForKit));

        // Merge key aliases
        public virtual Task<List<MergeKeyAlias>> GetAllMergeKeyAliases() =>
            Task.FromResult(new List<MergeKeyAlias>());
        /// <summary>
        /// Both display names are nullable, so an alias can be recorded from keys alone.
        /// </summary>
        public virtual Task SetMergeKeyAlias(string aliasMergeKey, string canonicalMergeKey, string? aliasDisplayName, string? canonicalDisplayName) =>
            throw NotYet(nameof(SetMergeKeyAlias));
        public virtual Task DeleteMergeKeyAlias(string aliasMergeKey) =>
            throw NotYet(nameof(DeleteMergeKeyAlias));

        // Drop every alias pointing at 'canonicalMergeKey'.
        public virtual Task DeleteMergeKeyAliasesByCanonical(string canonicalMergeKey) =>
            throw NotYet(nameof(DeleteMergeKeyAliasesByCanonical));

        // Questionable-merge pair exclusions
        public virtual Task<HashSet<(string A, string B)>> GetAllQuestionablePairExclusions() =>
            Task.FromResult(new HashSet<(string, string)>());
        /// <summary>
        /// Value tuples compare element by element in order, so (x, y) and (y, x) are distinct
        /// entries in the set that GetAllQuestionablePairExclusions returns. The order of keyA and
        /// keyB therefore matters to any lookup against that set.
        /// </summary>
        public virtual Task AddQuestionablePairExclusion(string keyA, string keyB) =>
            throw NotYet(nameof(AddQuestionablePairExclusion));
        public virtual Task RemoveQuestionablePairExclusion(string keyA, string keyB) =>
            throw NotYet(nameof(RemoveQuestionablePairExclusion));

        // Kit→Tree assignment.
        public virtual Task RemoveTreeAssignment(string kitGuid) =>
            throw NotYet(nameof(RemoveTreeAssignment));
        /// <summary>
        /// The override tree is an int id, while the match is named by guid and company.
        /// </summary>
        public virtual Task OverrideMatchTree(string matchGuid, string company, int overrideTreeId, string? notes) =>
            throw NotYet(nameof(OverrideMatchTree));
        public virtual Task<Match_TreeOverride?> GetMatchTreeOverride(string matchGuid) =>
            Task.FromResult<Match_TreeOverride?>(null);
        public virtual Task RemoveMatchTreeOverride(string matchGuid) =>
            throw NotYet(nameof(RemoveMatchTreeOverride));
        /// <summary>
        /// Like the other guid sets here, it uses ordinal, case-sensitive comparison, and an empty
        /// set means no guid is a member.
        /// </summary>
        public virtual Task<HashSet<string>> GetAllMatchTreeOverrideGuids() =>
            Task.FromResult(new HashSet<string>());
        public virtual Task<HashSet<string>> GetTreeBoundMatchGuids() =>
            Task.FromResult(new HashSet<string>());
        public virtual Task<List<MatchPersonBindingRow>> GetExplicitTreeBoundMatchBindings() =>
            Task.FromResult(new List<MatchPersonBindingRow>());

        // Every tree-bound match with its person binding.
        public virtual Task<List<MatchPersonBindingRow>> GetTreeBoundMatchBindings() =>
            Task.FromResult(new List<MatchPersonBindingRow>());

        // Per-match exclusion.
        public virtual Task<HashSet<string>> GetExcludedMatchGuids(string kitGuid) =>
            Task.FromResult(new HashSet<string>());
        /// <summary>
        /// The reason is nullable, so a match can be excluded without stating why. UnexcludeMatch
        /// needs only the kit and match guids.
        /// </summary>
        public virtual Task ExcludeMatch(string kitGuid, string matchGuid, string company, string? reason) =>
            throw NotYet(nameof(ExcludeMatch));
        public virtual Task UnexcludeMatch(string kitGuid, string matchGuid) =>
            throw NotYet(nameof(UnexcludeMatch));

        // Computed common ancestors store.
        public virtual Task SaveComputedAncestors(List<Computed_CommonAncestors> ancestors) =>
            throw NotYet(nameof(SaveComputedAncestors));
        public virtual Task<List<Computed_CommonAncestors>> GetComputedAncestorsForKit(string kitGuid) =>
            Task.FromResult(new List<Computed_CommonAncestors>());
        /// <summary>
        /// A null result means no status has been saved for the kit yet, which is different from a
        /// saved status.
        /// </summary>
        public virtual Task<Computed_AncestorStatus?> GetComputedAncestorStatus(string kitGuid) =>
            Task.FromResult<Computed_AncestorStatus?>(null);
        public virtual Task SaveComputedAncestorStatus(Computed_AncestorStatus status) =>
            throw NotYet(nameof(SaveComputedAncestorStatus));
        public virtual Task ClearComputedAncestorsForKit(string kitGuid) =>
            throw NotYet(nameof(ClearComputedAncestorsForKit));
        public virtual Task<List<Computed_AncestorStatus>> GetAllComputedAncestorStatuses() =>
            Task.FromResult(new List<Computed_AncestorStatus>());
        public virtual Task<List<Kit_TreeAssignment>> GetKitsNeedingComputation() =>
            Task.FromResult(new List<Kit_TreeAssignment>());

        // WikiTree enrichment store.
        public virtual Task<List<DNA_Person>> GetPersonsPendingWikiTreeEnrichment(int staleAfterDays = 30) =>
            Task.FromResult(new List<DNA_Person>());
        public virtual Task SaveWikiTreeQueryStatus(DNA_WikiTreeQueryStatus status) =>
            throw NotYet(nameof(SaveWikiTreeQueryStatus));
        public virtual Task ReplaceWikiTreeCandidates(string personGuid, List<DNA_PersonWikiTreeCandidate> candidates) =>
            throw NotYet(nameof(ReplaceWikiTreeCandidates));
        public virtual Task<List<DNA_PersonWikiTreeCandidate>> GetWikiTreeCandidatesForPerson(string personGuid) =>
            Task.FromResult(new List<DNA_PersonWikiTreeCandidate>());
        public virtual Task UpdatePersonWikiTreeId(string personGuid, string wikiTreeId) =>
            throw NotYet(nameof(UpdatePersonWikiTreeId));
        public virtual Task<List<PersonParentRelative>> GetParentRelativesForPersons(List<string> personGuids) =>
            Task.FromResult(new List<PersonParentRelative>());

        // WikiTree anchor pipeline.
        public virtual Task<List<AnchorMatchSummary>> GetAnchorSummaryForKit(string testGuid) =>
            Task.FromResult(new List<AnchorMatchSummary>());
        public virtual Task ReplaceAnchorsForMatch(string testGuid, string matchGuid, List<Computed_WikiTreeAnchor> anchors) =>
            throw NotYet(nameof(ReplaceAnchorsForMatch));
        public virtual Task<List<Computed_WikiTreeAnchor>> GetAnchorsForKit(string testGuid) =>
            Task.FromResult(new List<Computed_WikiTreeAnchor>());

        // WikiTree clusters.
        public virtual Task ReplaceClustersForKit(string testGuid, List<(Computed_WikiTreeCluster Cluster, List<Computed_WikiTreeClusterMember> Members)> clusters) =>
            throw NotYet(nameof(ReplaceClustersForKit));
        public virtual Task<List<Computed_WikiTreeCluster>> GetClustersForKit(string testGuid) =>
            Task.FromResult(new List<Computed_WikiTreeCluster>());
        /// <summary>
        /// Members are looked up by the cluster's int id, while clusters themselves are listed per
        /// kit by testGuid.
        /// </summary>
        public virtual Task<List<Computed_WikiTreeClusterMember>> GetClusterMembers(int clusterId) =>
            Task.FromResult(new List<Computed_WikiTreeClusterMember>());

        // WikiTree merge-key assignments.
        public virtual Task<WikiTreeMergeKeyAssignment?> GetWikiTreeAssignmentByMergeKey(string mergeKey) =>
            Task.FromResult<WikiTreeMergeKeyAssignment?>(null);
        public virtual Task<List<WikiTreeMergeKeyAssignment>> GetAllWikiTreeAssignments() =>
            Task.FromResult(new List<WikiTreeMergeKeyAssignment>());
        public virtual Task SetWikiTreeAssignment(string mergeKey, string wikiTreeId, string displayName, string years) =>
            throw NotYet(nameof(SetWikiTreeAssignment));
        public virtual Task DeleteWikiTreeAssignment(string mergeKey) =>
            throw NotYet(nameof(DeleteWikiTreeAssignment));

        // WikiTree canonical person cache.
        public virtual Task UpsertWikiTreePerson(WikiTreePersonRow row) =>
            throw NotYet(nameof(UpsertWikiTreePerson));
        public virtual Task UpsertWikiTreePersons(IEnumerable<WikiTreePersonRow> rows) =>
            throw NotYet(nameof(UpsertWikiTreePersons));
        /// <summary>
        /// A null result means no cached row exists for that WikiTree id.
        /// </summary>
        public virtual Task<WikiTreePersonRow?> GetWikiTreePerson(string wikiTreeId) =>
            Task.FromResult<WikiTreePersonRow?>(null);
        public virtual Task<List<WikiTreePersonRow>> GetAllWikiTreePersons() =>
            Task.FromResult(new List<WikiTreePersonRow>());

        // WikiTree anchor fetch provenance.
        public virtual Task<List<WikiTreeAnchorFetch>> GetAnchorFetchesForAnchor(string anchorWikiTreeId) =>
            Task.FromResult(new List<WikiTreeAnchorFetch>());
        public virtual Task<List<WikiTreeAnchorFetch>> GetAllAnchorFetches() =>
            Task.FromResult(new List<WikiTreeAnchorFetch>());
        /// <summary>
        /// Records the direction, depth and people count for a single fetch.
        /// GetAnchorFetchesForAnchor and DeleteAnchorFetchesForAnchor use the same anchor id as
        /// their key.
        /// </summary>
        public virtual Task RecordAnchorFetch(string anchorWikiTreeId, string direction, int depth, int peopleCount) =>
            throw NotYet(nameof(RecordAnchorFetch));
        public virtual Task DeleteAnchorFetchesForAnchor(string anchorWikiTreeId) =>
            throw NotYet(nameof(DeleteAnchorFetchesForAnchor));

        // WikiTree mappings review.
        public virtual Task<List<WikiTreeMappingDisplayItem>> GetAllWikiTreeMappings(string? statusFilter) =>
            Task.FromResult(new List<WikiTreeMappingDisplayItem>());
        /// <summary>
        /// Candidates are named by int id here, while ReplaceWikiTreeCandidates and
        /// GetWikiTreeCandidatesForPerson work per person guid.
        /// </summary>
        public virtual Task ConfirmWikiTreeCandidate(int candidateId) =>
            throw NotYet(nameof(ConfirmWikiTreeCandidate));
        public virtual Task RejectWikiTreeCandidate(int candidateId) =>
            throw NotYet(nameof(RejectWikiTreeCandidate));

        public virtual Task SaveWikiTreeCommonAncestors(List<Computed_WikiTreeCommonAncestors> rows) =>
            throw NotYet(nameof(SaveWikiTreeCommonAncestors));
        public virtual Task ClearWikiTreeCommonAncestorsForPair(string personAGuid, string personBGuid) =>
            throw NotYet(nameof(ClearWikiTreeCommonAncestorsForPair));
        public virtual Task<List<Computed_WikiTreeCommonAncestors>> GetWikiTreeCommonAncestorsForPair(string personAGuid, string personBGuid) =>
            Task.FromResult(new List<Computed_WikiTreeCommonAncestors>());
        public virtual Task<List<Computed_WikiTreeCommonAncestors>> GetWikiTreeAncestorsForKit(string kitGuid) =>
            Task.FromResult(new List<Computed_WikiTreeCommonAncestors>());

        // Merge / undo of merged persons.
        public virtual Task<string?> GetPersonStoreProblem() =>
            Task.FromResult<string?>(null);
        public virtual Task<List<PersonMergeRecord>> GetMergeHistory(string personGuid) =>
            Task.FromResult(new List<PersonMergeRecord>());
        /// <summary>
        /// Merges are undone by a long merge id rather than by person guid.
        /// </summary>
        public virtual Task UndoMerge(long mergeId) =>
            throw NotYet(nameof(UndoMerge));
    }

    // An ancestor of a person, identified by its Ahnentafel 'Number'.
    public class PersonTreeEntry
    {
        /// <summary>
        /// In Ahnentafel numbering the subject is 1, and the father and mother of entry n are 2n
        /// and 2n+1. Entry 3 is the subject's mother, and 6 is her father. Generation k spans 2^k
        /// to 2^(k+1)-1, so 6 falls in generation 2, the grandparents. A long lets numbers go past
        /// int's limit of 2^31-1, which generation 31 already reaches.
        /// </summary>
        public long Number { get; set; }
        public string Name { get; set; }
        public string Sex { get; set; }
        /// <summary>
        /// Nullable, so an unknown year stays null instead of reading as year 0. DeathYear works
        /// the same way.
        /// </summary>
        public int? BirthYear { get; set; }
        public string BirthPlace { get; set; }
        public int? DeathYear { get; set; }
        public string DeathPlace { get; set; }
    }
}
