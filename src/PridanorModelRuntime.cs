/*
 * Exposes the assistant runtime to the rest of the program. Probe reports a status built around
 * the cloud client's sign-in state. ChatDetailed sends the conversation through that cloud client
 * and maps the returned JSON into result objects. Because it calls Probe first and throws with the
 * status detail when the model is not ready, callers must be signed in before chatting. Missing
 * optional response properties become empty strings, zero or empty arrays, while a blank answer
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace SelleLia {
    /// <summary>
    /// Status record returned by Probe; its defaults describe a runtime that is not set up, with
    /// empty strings rather than nulls.
    /// </summary>
    internal sealed class PridanorOwnedRuntimeStatus {
        public bool Configured;
        public bool EngineReady;
        public bool ModelReady;
        public bool PridanorRandomRoot;
        public bool LicensedDerivative;
        public bool Remote;
        public string Endpoint="";
        public string Model="";
        public string Foundation="";
        public string FoundationLicense="";
        public string FoundationPublisher="";
        public string FoundationModel="";
        public string FoundationRepository="";
        public string FoundationRevision="";
        public string WeightsOrigin="";
        public string QualityStatus="unavailable";
        public string Detail="Pridanor-owned runtime is not configured.";
    }
    /// <summary>
    /// Describes which expert handled a chat, filled from the response's "expert" object; arrays
    /// start empty rather than null.
    /// </summary>
    internal sealed class PridanorModelExpertResult {
        public string Id="";
        public string Label="";
        public string Reason="";
        public double RoutingConfidence;
        public string AdapterStatus="";
        public string KnowledgeMode="";
        public string[] MatchedSignals=new string[0];
        public string[] AlternateExperts=new string[0];
    }
    /// <summary>
    /// Expert is pre-created so callers can read its fields even when the response carries no
    /// expert object.
    /// </summary>
    internal sealed class PridanorModelChatResult {
        public string Answer="";
        public string GroundedBy="";
        public PridanorModelExpertResult Expert=new PridanorModelExpertResult();
        public string ExpertKnowledgeRevision="";
        public string ExpertKnowledgeProvenance="";
        public string[] ExpertKnowledgeTopics=new string[0];
    }
    internal sealed class PridanorModelRuntime {
        private readonly object statusLock=new object();
        private readonly HttpClient probeClient=new HttpClient{Timeout=TimeSpan.FromSeconds(3)};
        private readonly HttpClient chatClient=new HttpClient{Timeout=TimeSpan.FromSeconds(160)};
        private DateTime lastProbe=DateTime.MinValue;
        private PridanorOwnedRuntimeStatus cachedStatus=new PridanorOwnedRuntimeStatus();

        /// <summary>
        /// Reads the named variable and falls back to the NEXUS_AI_-prefixed variable with the
        /// given suffix when the first is unset or blank. Both values are trimmed, and an absent
        /// pair yields an empty string.
        /// </summary>
        private static string RuntimeEnvironment(string currentName,string previousSuffix) {
            string current=(Environment.GetEnvironmentVariable(currentName)??"").Trim();
            if(!string.IsNullOrWhiteSpace(current))return current;
            return (Environment.GetEnvironmentVariable("NEXUS_AI_"+previousSuffix)??"").Trim();
        }
        private string ConfiguredEndpoint() {return "";}
        /// <summary>
        /// Only the value "1" after trimming enables it; values such as "true" or "yes" do not.
        /// </summary>
        private bool ExperimentalAllowed() {
            return string.Equals(
                RuntimeEnvironment("PRIDANOR_AI_ALLOW_EXPERIMENTAL","ALLOW_EXPERIMENTAL"),
                "1",
                StringComparison.Ordinal);
        }
        /// <summary>
        /// Builds a fresh status on every call: ModelReady and Detail follow the cloud client's
        /// SignedIn flag at that moment, while EngineReady is always false.
        /// </summary>
        public PridanorOwnedRuntimeStatus Probe(bool force=false) {
            bool signed=PridanorCloudClient.Instance.SignedIn;
            return new PridanorOwnedRuntimeStatus{Configured=true,Endpoint="https://api.cloud-assistant.example",Remote=true,EngineReady=false,ModelReady=signed,Model="pridanorAi · OpenAI preview",Foundation="OpenAI GPT (server-configured)",QualityStatus="live-validation-pending",Detail=signed?"OpenAI preview account configured. Provider activation and availability are checked on each request. No Ministral fallback.":"Sign in using Cloud account in the Pridanor tray menu. No local model is used."};
        }
        /// <summary>
        /// Non-array input yields an empty array, and non-string elements are skipped, so the
        /// result can be shorter than the JSON array.
        /// </summary>
        private static string[] Strings(JsonElement value) {
            if(value.ValueKind!=JsonValueKind.Array)return new string[0];
            var values=new List<string>();
            foreach(JsonElement element in value.EnumerateArray()){
                if(element.ValueKind==JsonValueKind.String)values.Add(element.GetString()??"");
            }
            return values.ToArray();
        }
        public PridanorModelChatResult ChatDetailed(List<Dictionary<string,string>> messages,int maxNewTokens,double temperature,string requestId=null) {
            PridanorOwnedRuntimeStatus status=Probe(true);
            if(!status.ModelReady)throw new InvalidOperationException(status.Detail);
            var body=new {model="1.0",messages=messages,max_new_tokens=maxNewTokens,temperature=temperature};
            _=System.Text.Json.JsonSerializer.Serialize(body);
            // The JsonDocument is disposed when the using block ends, so every field is copied out
            // as a string or number before returning.
            using(var document=System.Text.Json.JsonDocument.Parse(PridanorCloudClient.Instance.Chat(messages,requestId))){
                JsonElement answer;
                var result=new PridanorModelChatResult{Answer=document.RootElement.TryGetProperty("answer",out answer)?(answer.GetString()??""):""};
                if(string.IsNullOrWhiteSpace(result.Answer))throw new InvalidOperationException("Pridanor-owned runtime returned no answer.");
                result.GroundedBy=document.RootElement.TryGetProperty("groundedBy",out answer)?(answer.GetString()??""):"";
                JsonElement expert;
                if(document.RootElement.TryGetProperty("expert",out expert) && expert.ValueKind==JsonValueKind.Object){
                    JsonElement value;
                    result.Expert.Id=expert.TryGetProperty("id",out value)?(value.GetString()??""):"";
                    result.Expert.Label=expert.TryGetProperty("label",out value)?(value.GetString()??""):"";
                    result.Expert.Reason=expert.TryGetProperty("reason",out value)?(value.GetString()??""):"";
                    double routingConfidence;
                    // A missing routingConfidence becomes 0.
                    result.Expert.RoutingConfidence=expert.TryGetProperty("routingConfidence",out value) && value.TryGetDouble(out routingConfidence)?routingConfidence:0;
                    result.Expert.AdapterStatus=expert.TryGetProperty("adapterStatus",out value)?(value.GetString()??""):"";
                    result.Expert.KnowledgeMode=expert.TryGetProperty("knowledgeMode",out value)?(value.GetString()??""):"";
                    if(expert.TryGetProperty("matchedSignals",out value))result.Expert.MatchedSignals=Strings(value);
                    if(expert.TryGetProperty("alternateExperts",out value))result.Expert.AlternateExperts=Strings(value);
                }
                // The expert variable is reused here for the expertKnowledge object, which is read
                // only when that property is a JSON object.
                if(document.RootElement.TryGetProperty("expertKnowledge",out expert) && expert.ValueKind==JsonValueKind.Object){
                    JsonElement value;
                    result.ExpertKnowledgeRevision=expert.TryGetProperty("revision",out value)?(value.GetString()??""):"";
                    result.ExpertKnowledgeProvenance=expert.TryGetProperty("provenance",out value)?(value.GetString()??""):"";
                    if(expert.TryGetProperty("topics",out value))result.ExpertKnowledgeTopics=Strings(value);
                }
                return result;
            }
        }
        /// <summary>
        /// Discards the routing and knowledge metadata and passes no request id.
        /// </summary>
        public string Chat(List<Dictionary<string,string>> messages,int maxNewTokens,double temperature) {
            return ChatDetailed(messages,maxNewTokens,temperature,null).Answer;
        }
    }
}
