#!/usr/bin/env bash
# Stands in for a module's VR build (a Windows VR program these machines can't run).
# Placed as <module installation folder>/<ModuleID>/<BuildName>.exe (executable), it takes the
# Hub's arguments "<PIN> <PracticalID>", holds a session for VRMODULEBUILD_SECONDS (default 2)
# and, when it exits, writes <BuildName>_data/StreamingAssets/analytics.json beside itself in the
# shape the Hub imports. Everything in it comes from the arguments, the clock and its location.
set -eu
pin="${1:?usage: $0 <PIN> <PracticalID>}"
practical="${2:?usage: $0 <PIN> <PracticalID>}"
here="$(cd "$(dirname "$0")" && pwd)"
module="$(basename "$here")"
build="$(basename "$0")"
build="${build%.exe}"
out="$here/${build}_data/StreamingAssets"
start=$(date +%s)

write_analytics() {
  local end tasks=() n completed=0 skipped=0 i status
  end=$(date +%s)
  # Three to five tasks, one skipped where the PIN's value and the task's number say so.
  n=$((3 + 10#$pin % 3))
  for ((i = 1; i <= n; i++)); do
    if (( (10#$pin + i) % 4 == 0 )); then status=Skipped; skipped=$((skipped + 1)); else status=Completed; completed=$((completed + 1)); fi
    tasks+=("{\"taskName\": \"Task $i\", \"taskStatus\": \"$status\"}")
  done
  mkdir -p "$out"
  cat > "$out/analytics.json" <<JSON
{
  "practicalDataList": [
    {
      "userPin": $((10#$pin)),
      "moduleId": "$module",
      "practicalId": "$practical",
      "fpsDrop": 0,
      "deviceModel": "$(uname -m)",
      "deviceName": "$(uname -n)",
      "vrDeviceModel": "VRModuleBuild stand-in",
      "sessionDuration": $((end - start)),
      "engagementTime": $((end - start)),
      "crashReportData": [],
      "isModuleCompleted": $([ $skipped -eq 0 ] && echo true || echo false),
      "taskCompletionRate": $(awk "BEGIN { printf \"%.2f\", $completed * 100 / $n }"),
      "taskSkipRate": $(awk "BEGIN { printf \"%.2f\", $skipped * 100 / $n }"),
      "assessmentData": [],
      "taskData": [$(IFS=,; echo "${tasks[*]}")],
      "startTime": "$(date -d "@$start" '+%m/%d/%Y %H:%M:%S')",
      "endTime": "$(date -d "@$end" '+%m/%d/%Y %H:%M:%S')"
    }
  ],
  "totalScenarios": $n
}
JSON
  echo "VRModuleBuild: session of practical $practical for PIN $pin written to $out/analytics.json"
}
trap write_analytics EXIT

echo "VRModuleBuild: module $module, build $build, practical $practical"
sleep "${VRMODULEBUILD_SECONDS:-2}"
