#!/bin/sh
# Builds a working xsp4 for Debian 12's mono-xsp4 4.2 + mono 6.8 into $1 (default: ./out).
# Debian's /usr/lib/mono/4.5/xsp4.exe references Mono.Security.Protocol.Tls.* types that Mono 6 removed,
# so `xsp4` dies at start with TypeLoadException (mono/mono#18500). This retargets those type references
# (with Mono.Cecil from mono-complete) to a small stub assembly; plain HTTP works, --https does not.
set -e
here=$(cd "$(dirname "$0")" && pwd); out=$(mkdir -p "${1:-$here/out}" && cd "${1:-$here/out}" && pwd)
if xsp4 --version >/dev/null 2>&1; then printf '#!/bin/sh\nexec xsp4 "$@"\n' > "$out/xsp4"; chmod +x "$out/xsp4"; echo "stock xsp4 works"; exit 0; fi
CECIL=$(ls -d /usr/lib/mono/gac/Mono.Cecil/0.11.*/Mono.Cecil.dll | head -1)
mcs -nologo -target:library -out:"$out/XspTlsShim.dll" "$here/XspTlsShim.cs"
mcs -nologo -r:"$CECIL" -out:"$out/PatchXsp.exe" "$here/PatchXsp.cs"
MONO_PATH=$(dirname "$CECIL") mono "$out/PatchXsp.exe" /usr/lib/mono/4.5/xsp4.exe "$out/xsp4.exe"
rm -f "$out/PatchXsp.exe"
# An exception that Mono's WCF throws on its own listener thread (a REST .svc POST without a Content-Type or body) would
# end the process, which, unlike IIS, nothing starts again: keep serving, as .NET 1.x's policy did.
printf '<?xml version="1.0" encoding="utf-8"?>\n<configuration>\n  <runtime>\n    <legacyUnhandledExceptionPolicy enabled="true" />\n  </runtime>\n</configuration>\n' > "$out/xsp4.exe.config"
cat > "$out/xsp4" <<'EOS'
#!/bin/sh
# MONO_PATH is searched before the GAC, so the patched xsp4.exe is also what xsp loads into the app's AppDomain.
d=$(dirname "$(readlink -f "$0")")
MONO_PATH="$d${MONO_PATH:+:$MONO_PATH}" exec mono $MONO_OPTIONS "$d/xsp4.exe" "$@"
EOS
chmod +x "$out/xsp4"
"$out/xsp4" --version | head -1
