using CyraRix;
using CyraRix.Ancestry;
using CyraRix.Ftdna;
using CyraRix.GedMatch;
using CyraRix.Genomelink;
using CyraRix.LivingDna;
using CyraRix.MyHeritage;
using CyraRix.TwentyThreeAndMe;

namespace Tests.CyraRix;

/// <summary>Sample vendor responses, one per endpoint, in capture order.</summary>
public static class Samples
{
    public const string T = "11111111-2222-3333-4444-555555555555";
    public const string M = "AAAAAAAA-BBBB-CCCC-DDDD-EEEEEEEEEEEE";
    public const string G = "99999999-8888-7777-6666-555555555555";
    public const string P = "0123456789abcdef";
    public const string E = "fedcba9876543210";

    /// <summary>A registry with the seven parsers in MainWindow's order.</summary>
    public static VendorParserRegistry Registry() => new(new IVendorParser[]
    {
        new MyHeritageParser(), new TwentyThreeAndMeParser(), new FtdnaParser(), new AncestryParser(),
        new GedMatchParser(), new GenomelinkParser(), new LivingDnaParser(),
    });

    /// <summary>A 200 response; %T% %M% %G% %P% %E% in the body stand for the ids above (%t%: T in lower case).</summary>
    public static CapturedResponse Response(string url, string body, string pageUrl = null, string requestBody = null)
        => new(url, requestBody == null ? "GET" : "POST", 200,
            body.Replace("%T%", T).Replace("%t%", T.ToLowerInvariant()).Replace("%M%", M).Replace("%G%", G)
                .Replace("%P%", P).Replace("%E%", E),
            pageUrl, requestBody);

    const string AncList = "https://www.ancestry.com/discoveryui-matches/parents/list/api/";
    const string AncService = "https://www.ancestry.com/discoveryui-matchesservice/api/";

    public static readonly CapturedResponse[] Ancestry =
    {
        Response($"https://www.ancestry.com/api/dna/matches/{T}/user/subject", """{"name":"Me"}"""),
        Response(AncList + $"kinship/{T}", """{"PPPGCS":"2nd cousin once removed"}"""),
        Response(AncList + $"tags/{T}", """{"9":{"label":"Brick wall"}}"""),
        Response(AncList + $"matchList/{T}?page=1", """{"totalPages":3,"matchList":[{"sampleId":"%M%","createdDate":1700000000000,"matchClusterCode":"p1","relationship":{"sharedCentimorgans":850.5,"confidence":0.9,"numSharedSegments":7,"meiosis":5},"tags":{"1":true,"3":"note text","9":true}}]}"""),
        Response(AncList + $"matchList/{T}/with/{M}/sharedMatches", """{"isLastPage":true,"matchList":[{"sampleId":"%G%","relationship":{"matchInCommon":{"meiosis":6,"confidence":0.5,"sharedCentimorgans":40.2,"numSharedSegments":3}}}]}"""),
        Response(AncService + $"ethnicityComparison/{T}/with/{M}", """{"ethnicityComparisons":[{"key":"r01","regionDisplayName":"Scotland","sampleEthnicity":{"macroRegionKey":"eu"},"macroRegionDisplayName":"Europe","version":3,"matchPercent":12}]}"""),
        Response(AncService + $"sharedJourneys/{T}/with/{M}", """{"journeys":[{"id":"j1","displayName":"Settlers"}]}"""),
        Response(AncList + $"relationshipData/{T}", """{"%M%":{"sharedCm":"850.5","assignment":"1st cousin","parentSide":"PATERNAL","percentDna":2,"predictedKinshipPaths":[{"distributionProbability":60,"pathsToMatch":[{"label":"1st cousin","path":"PGD"}]}]}}"""),
        Response("https://www.ancestry.com/dna/insights/api/dnaSubnav/tests", """{"dnaSamplesData":[{"testGuid":"%t%","subjectName":"Me","role":"Owner"}]}"""),
        Response(AncService + "samples", """{"samples":{"complete":[{"testGuid":"%T%","displayName":"Me"}]}}"""),
        Response(AncList + $"treeData/{T}", """{"%M%":{"treeSize":10,"isPublicTree":true,"isPrivateTree":false,"isUnlinkedTree":false,"hasNoTrees":false,"isTreeUnavailable":false}}"""),
        Response($"https://www.ancestry.com/discoveryui-matches/parents/compare/api/{T}/with/{M}/ancestorCouples", """{"ancestorCouples":[{"father":{"amtGid":{"v":"1"},"bigTreeGid":{"v":"2"},"kinshipPathToSampleId":"F","kinshipPathFromSampleToMatch":"F","potential":true,"inMatchTree":false,"inBestContributorTree":false,"relationshipToSampleId":"father","relationshipFromSampleToMatch":"uncle","personData":{"displayName":"F","birthYear":1850,"deathYear":1900,"notFound":false,"veiled":false}},"mother":null}]}"""),
        Response($"https://www.ancestry.com/discoveryui-matches/parents/compare/api/{T}/with/{M}/completeTreeData", """{"match":{"linkedTree":{"treeId":"123","linkedPersonId":"456","pedigree":{"rootPerson":{"id":"p1","firstName":"A","lastName":"B","birth":{"date":"1900","location":{"name":"Ohio"}},"parents":{"father":{"id":"p2","firstName":"F","lastName":"B"},"mother":{"id":"p3","firstName":"M","lastName":"C"}}}}}}}"""),
        Response($"https://www.ancestry.com/discoveryui-matches/cluster/api/profileData/{T}", """{"%M%":{"matchUcdmid":"u","matchName":"N","managedUcdmid":"mu","managedName":"MN","displayGender":"F","photoUrl":"p"}}"""),
        Response(AncList + $"commonAncestors/{T}", """["%M%","%G%"]"""),
        Response(AncService + $"matchSharedDna/{T}/{M}", """{"matchProbabilityToSampleId":{"sharedDna":{"totalSharedCentimorgans":50.5,"longestSharedSegment":20.1,"sharedCentimorgans":50.5,"numSharedSegments":4,"meiosis":7,"confidence":0.8,"autoCluster":"p2"}}}"""),
        Response($"https://www.ancestry.com/api/dna/matches/{T}/relationships/sharedDna/{M}", """{"sharedCentimorgans":"50.5","totalSharedCentimorgans":50.5,"longestSharedSegment":20.1,"numSharedSegments":4,"meiosis":7}"""),
        Response($"https://www.ancestry.com/dna/origins/inheritance/api/v1/ethnicities/{T}/chromosomes", """{"item":{"sampleId":"%T%","version":3,"chromosomeData":{"parent1":{"1":[{"region":"Unassigned","winPercs":[0.0,0.5]}]},"parent2":{"2":[{"region":"r01","winPercs":[0.1,0.2]}]}}}}"""),
    };

    const string Mh = "https://www.myheritage.com/FP/API/";
    const string MhMatch = "dnamatch-D-" + T + "-D-" + M;

    public static readonly CapturedResponse[] MyHeritage =
    {
        Response(Mh + "manage_dna_get_manageable_kits/", """{"data":{"user":{"dna_kits":{"data":[{"id":"dnakit-%T%","name":"Kit A","status":1,"associated_individual":{"name":"Jane"},"member":{"name":"J"}}]}}}}"""),
        Response(Mh + "fetch_dna_matches_features_for_kit.php", """{"data":{"dna_kit":{"dna_matches":{"data":[{"id":"dnamatch-D-%T%-D-%M%","match_notes":{"data":[{"text":"hello%20world"}]}}]}}}}"""),
        Response(Mh + "fetch_dna_matches_for_kit.php", """{"data":{"dna_kit":{"dna_matches":{"count":2,"data":[{"id":"dnamatch-D-%T%-D-%M%","link":"l","total_shared_segments_length_in_cm":55.5,"percentage_of_shared_segments":0.8,"total_shared_segments":4,"largest_shared_segment_length_in_cm":20,"exact_dna_relationship":"2nd cousin","refined_dna_relationships":[{"relationship_degree":"2C"}],"other_dna_kit":{"member":{"name":"John Smith","first_name":"John","gender":"M","country":"US","age_group_in_years":"40-50"},"associated_individual":{"name":"John Smith","first_name":"John","gender":"M","birth_place":"Ohio","link_in_pedigree_tree":"u","tree":{"individual_count":10,"link":"t","site":{"creator":{"id":"c","name":"cn","country":"US"}}}},"submitter":{"name":"S","first_name":"S","gender":"M"}},"common_ancestors":{"data":[{"surname":"Smith"}]}}]}}}}"""),
        Response(Mh + "dna_single_match_get_shared_segments/", """{"data":{"dna_match":{"id":"dnamatch-D-%T%-D-%M%","dna_shared_segments":{"data":[{"chromosome_id":1,"length_in_centimorgans":10.5,"start_position":100,"end_position":2000000,"snp_count":500,"start_rsid":"rs1","end_rsid":"rs2"}]}}}}"""),
        Response(Mh + "dna_single_match_get_shared_matches/", """{"data":{"dna_match":{"dna_shared_matches":{"data":[{"other_dna_match":{"id":"dnamatch-D-%T%-D-%G%","percentage_of_shared_segments":0.5,"total_shared_segments_length_in_cm":30},"dna_matches_cluster":{"dna_intersected_segments":{"count":2}}}]}}}}""",
            pageUrl: "https://www.myheritage.com/dna/match/" + MhMatch),
        Response($"https://www.myheritage.com/FP/dna-intersected-segments-data-request.php?kits_external_guid_list=dnakit-{T}&other_kits_external_guid_list={M},{G}", """{"intersectedSegments":[{"chromosome_id":3,"length_in_centimorgans":9.1,"start_position":1,"end_position":2,"snp_count":3,"start_rsid":"rs","end_rsid":"rs"}]}"""),
        Response(Mh + "pedigree-tree-abc?x=1", """{"status":"success","data":{"rootPersonId":"tree-1-500001","persons":[{"id":"tree-1-500001","name":"Jane Doe","memberId":"m1","firstName":"Jane","lastName":"Doe","gender":"F","birthYear":"1950","birthDate":"1950","deathDate":"","fatherId":"tree-1-500002","motherId":""}]}}"""),
    };

    const string Me = "https://you.23andme.com/p/" + P + "/";

    public static readonly CapturedResponse[] TwentyThreeAndMe =
    {
        Response(Me + "relatives/ajax/", """[{"first_name":"Ann","last_name":"Lee","first_initial":"A","last_initial":"L","sex":"F","overridden_relationship_id":"","predicted_relationship_id":"c2","relationship_range":["c2","c3"],"ibd_proportion":0.012,"num_segments":5,"current_location":{"city":"Oslo","county":"","state":"","country":"NO","latitude":1.5,"longitude":2},"surnames":["Lee"],"raw_family_locations":["Oslo"],"note":"n","is_open_sharing":true,"has_exchanged_message":true,"has_pending_inbound_invitation":false,"has_pending_outbound_invitation":false,"date_opted_in":"2020-01-01","is_paternal_side":true,"is_maternal_side":false,"profile_image_url":"i","relative_profile_id":"%E%","profile_id":"aaaabbbbccccdddd","profile_url":"u","max_segment_length":12.1,"is_favorite":false,"grandparent_birth_locations":{},"time_last_active":"2024-01-01","has_familysearch":false,"privacy_contexts":["x"],"tree_node_id":"n1","initials":"AL"}]"""),
        Response($"https://you.23andme.com/profile/{E}/", """<html><script>var x = {targetProfile: {"birth_year":1950,"time_last_active":"2024-02-02","about_me":"hi {there}","genotype_status":"ok"}};</script></html>"""),
        Response(Me + $"relatives_in_common/{E}/?limit=10", """[{"profile_id":"x","ibd_proportion_2":0.01}]"""),
        Response(Me + $"genetic_relationship/{E}/x/", """{"chromosomes":[{"name":"1","matching_segments":[{"start":1,"end":2,"seg_cm":10.5,"is_full_ibd":false}]}]}"""),
        Response(Me + "ancestry/compute-result/?name=haplogroups", """[{"profile_id":"%P%","name":"mthaplo_x","result":{"haplogroup_id":"mt:H1a"}},{"profile_id":"%P%","name":"yhaplo_x","result":{"haplogroup_id":"y:R1b"}}]"""),
        Response(Me + $"profile/{E}/family_background/", """{"family_tree_url":{"text":"https://tree.example/1"}}"""),
        Response(Me + "family/tree/ajax/", """[{"id":"n1","annotation_id":"a1","sex":"F","relationship_id":"father","profile_id":"","first_name":"Ann","last_name":"Lee","name":"Ann Lee","verified":true,"edited":false,"added_by_user":false,"up":1,"down":0,"num_shared":0,"parent_ids":["n2"],"partner_ids":[]}]"""),
        Response(Me + "family/tree/annotations/", """[{"tree_node_id":"n1","id":"a1","sex":"M","first_name":"A","last_name":"B","married_name":"","relationship_id":"father","deceased":true,"is_identical_twin":false,"is_adopted":false,"up":0,"down":0,"num_shared":0}]"""),
        Response(Me + "reports/segments/", """{"population_trees_by_threshold":{"0.5":{"id":"root","label":"World","totalPercent":"100","totalProportion":1.0,"hap1Percent":"50","hap2Percent":"50","is_trace":false,"is_broad":false,"color":"c","description":"d","hap1":{"1":[[100,200]]},"hap2":{},"children":[{"id":"eu","label":"European"}]}}}"""),
    };

    const string Ft = "https://www.familytreedna.com/";

    public static readonly CapturedResponse[] Ftdna =
    {
        Response(Ft + "header", """{"kitEncrypted":"ENC1","kitName":"Me","kitNum":"123456"}"""),
        Response(Ft + "api/familyfinder/matches/search", """{"totalCount":1,"matches":[{"eKit":"E2","sharedDna":"55.2","longestBlock":"20.1","name":"John Smith","firstName":"John","middleName":"","lastName":"Smith","email":"","note":"","isFemale":false,"familyTreeType":1,"paternalAncestorName":"","maternalAncestorName":"","matchDate":"2020-01-01","relationshipRange":"2nd-4th cousin","familyTreeRelationshipName":"","surnames":[{"surname":"Smith"},"Jones"],"yDnaHaplogroup":"","mtDnaHaplogroup":"","isXMatch":false,"bucketType":"","sharedTreeUrl":"","mhTreeUrl":"","wikiTreeUrl":""}]}"""),
        Response(Ft + "api/familyfinder/matches/search", """{"totalCount":1,"matches":[{"eKit":"E2","sharedDna":"55.2","longestBlock":"20.1","name":"John Smith","surnames":[]}]}""",
            requestBody: """{"searchRequest":{"commonFilterType":1,"matchEKit":"E3"}}"""),
        Response(Ft + "api/family-finder/chromosome-browser/search?ekit=ENC1", """[{"chromosome":"1","startPosition":"100","endPosition":"200","numberOfSnps":"500","centimorgans":"7.5","eKit":"E2"}]"""),
        Response(Ft + "api/family-finder/shared-matches?ekit=E2", """{"matches":[{"eKit":"E3"}]}"""),
        Response(Ft + "family-finder/matrix/get-matches", """{"matches":[{"name":"John Smith","ekit":"E2"},{"name":"Ann Lee","ekit":"E3"}]}"""),
        Response(Ft + "family-finder/matrix/get-matrix-data", """<table><tr><td></td><td data-tooltip="John Smith">JS</td><td data-tooltip="Ann Lee">AL</td></tr><tr><td data-tooltip="John Smith">JS</td><td></td><td><span>25.5 cM</span></td></tr></table>"""),
        Response(Ft + "api/family-tree/GetSharedDefaultPedigreeTree?treeId=T1", """{"rootId":"I1","individuals":[{"individualId":"I1","encryptedKitNumber":"E2","sex":1,"name":{"firstName":"J","lastName":"S"},"birthEvent":{"date":{"displayText":"1900"},"placeSummaryLong":"Ohio"},"deathEvent":{"date":{"displayText":"1980"},"placeSummaryLong":"Iowa"}}],"families":[{"husband":"I2","wife":"I3","children":[{"individualId":"I1"}]}]}"""),
        Response(Ft + "api/family-tree/getTreePeople?treeKitNum=123", """[{"id":"p1","personKitNumDirty":"","contactId":"","person":{"prefix":"","firstName":"J","middleName":"","lastName":"S","suffix":"","gender":"M","birthDay":"","birthMonth":"","birthYear":"1900","birthPlace":"","living":false,"deathDay":"","surnames":""},"paternalAncestorName":"","motherId":"p2","fatherId":"","spouseId":""}]"""),
    };

    const string Gm = "https://www.gedmatch.com/tools/";

    public static readonly CapturedResponse[] GedMatch =
    {
        Response(Gm + "OneToManyAPI.php?kit_num=AB123", """{"Base Kit Name":"Me","Base Kit Email":"me@x","Data":[{"kit_num":"CD456","name":"John","email":"","sex":"M","MT_haplo":"","Y_haplo":"","source":"A","WikiTreeID":"7","WikiTreeNameID":"","k2":"1","shared_cm":"55.2","largest":"20.1","x_largest":"0","x_shared_cm":"0","gen":"3.5"}]}"""),
        Response(Gm + "segment_search_results.php", """{"errorNum":0,"data":[{"kit2":"CD456","name2":"John","email2":"","sex2":"","chr":"1","startPos":"100","endPos":"200","cm":"7.5","snps":"500"}]}""",
            pageUrl: Gm + "segment_search.php?kit_num=AB123"),
        Response(Gm + "triangulate_results.php", """{"matchData":[{"kit1":{"ref_num":"CD456"},"kit2":{"ref_num":"EF789"},"total_cm":"12.5"}]}"""),
        Response(Gm + "ClusterDisplay.php?kit_num=AB123", """<script>var commonAncestors_1 = [{"kit":"CD456","match_url":"m","match_name":"John","match_cM":"55","aca_representative":"r","tp_firstName":"<b>Wm</b>","tp_lastName":"Smith","tp_birthYear":"1800","tp_deathYear":"1870","tp_birthLocation":"Ohio","tp_deathLocation":"Iowa","tp_descendant":"d","tree_url":"u","tree_name":"t"}]; var surnameTableData_12 = [{"surnameClusters":[{"location":"<i>Ohio</i>","match_linked_to_tree":"<a>John</a> (<b>55.2</b> cM)","treepersons":"A<br>B","treeperson_linked_to_location":"2"}]}];</script>"""),
    };

    public static readonly CapturedResponse[] Genomelink =
    {
        Response("https://genomelink.io/dna-match/api/match/12345?page=1", """{"data":[{"user_id":777,"public_profile_id":"pp","name":"J","initials":"J","pic":"p","provider":"x","parentship":"p","all_parentship":["p"],"primary_kinship":"k","kinship_description":"kd","shared_mgen":55.5,"percentage":0.8,"shared_matches_count":3,"markers_compared":1000,"birth_place":"b","birth_year":1950,"age":70,"email":"e","lineage":"l","limited":false,"is_poked":false,"can_poke":true,"connection_request":false,"has_gedcom":{},"has_shared_surnames":false,"has_family_urls":false,"featured":false,"shared_family_surnames_count":0,"algorithmic_sort_key":1,"background_color":"b","color":"c"}]}"""),
        Response("https://genomelink.io/dna-match/api/match/12345/777", """{"data":{"user_id":777,"kinship_description":"2nd cousin"}}"""),
        Response("https://genomelink.io/dna-match/api/shared/12345/777", """{"data":[{"user_id":888,"name":"K","parentship":"p","primary_kinship":"k","shared_mgen":20,"percentage":0.1,"provider":"x","shared_matches_count":1}]}"""),
    };

    const string Ld = "https://api.livingdna.com/v2/";

    public static readonly CapturedResponse[] LivingDna =
    {
        Response(Ld + "profiles", """{"BC1":{"profile":{"name":"Me"}}}"""),
        Response(Ld + "matches/BC1?page=1", """{"total":1,"matches":[{"barcode":"BC2","id":11,"name":"J","username":"j","gender":1,"dateOfBirth":"1950","countryOfBirth":"UK","photo":"p","bio":"b","rel_id":99,"segmentCount":3,"predictedRelationship":"2nd cousin","degree":"2","dnaShared":55.5,"dnaSharedPercentage":"0.8","sharedSegment":12.0,"sharedMatchesCount":2,"newRecord":false,"inNetwork":true,"messaging":true,"activityLevel":"high","yHaplogroup":"R1b","mtHaplogroup":"H","permissionsType":["a"],"version":1}]}"""),
        Response(Ld + "shared-segments/99", """[{"CHROM":1,"CM_START":1.5,"CM_STOP":10.5,"BP_START":100,"BP_STOP":2000}]"""),
        Response(Ld + "tests/BC1/dashboard", """{"maternal":{"group":"H","percentage":"100","region":"Europe"},"paternal":{"group":"R1b","percentage":"100","region":"Europe"},"regions":[{"title":"Scotland","percentage":"50","colour":"#fff"}]}"""),
    };
}
