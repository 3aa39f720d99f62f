# Points the launcher at the stand-ins in this folder: source it before starting the launcher or
# the tests. MONO_IOMAP=all lets the code's backslash paths find these files.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export MONO_IOMAP=all
export LD_LIBRARY_PATH="$stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$stubs:$PATH"
export RECOMP_SDK="$stubs/sdk" RECOMP_LLVM_BIN="$stubs/toolchain" RECOMP_WINDOWS_SDK="$stubs/windows-sdk"
export RECOMP_UNPACKER="$stubs/recomp-unpack.exe"
