/*
 * Json.NET converter that serializes a Scope as a ScopeLite holding only its Name, and on reading
 * looks the full Scope up by that name in the injected IScopeStore.
 */
using IdentityServer3.Core.Models;
using IdentityServer3.Core.Services;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace SaaS.WebUI.IdentityServer.Converters
{
   public class ScopeConverter : JsonConverter
   {
      private readonly IScopeStore scopeStore;

      public ScopeConverter(IScopeStore scopeStore)
      {
         if (scopeStore is null) throw new ArgumentNullException(nameof(scopeStore));
         this.scopeStore = scopeStore;
      }

      /// <summary>
      /// Matches the exact Scope type only, not derived types.
      /// </summary>
      public override bool CanConvert(Type objectType) => typeof(Scope) == objectType;

      public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
      {
         var scopeLite = serializer.Deserialize<ScopeLite>(reader);

         // Single throws unless the store returns exactly one scope for the name.
         var scope = ConverterHelper.RunSync(async () => await scopeStore.FindScopesAsync(new[]
         {
            scopeLite.Name
         })).Single();

         return scope;
      }

      public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
      {
         var convert = (Scope)value;

         var scopeLite = new ScopeLite
         {
            Name = convert.Name
         };

         serializer.Serialize(writer, scopeLite);
      }
   }
}
