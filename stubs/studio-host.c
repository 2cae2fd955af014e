/* Stand-in for TikTok LIVE Studio's executable, a host program these machines lack (see README).
 * Built as a native program named "TikTok LIVE Studio.exe", so that the tool finds its process by
 * that name as on Windows; it hosts Mono and runs the C# stand-in StudioStub.exe beside it with
 * its own arguments. */
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <unistd.h>
#include <mono/jit/jit.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/mono-config.h>

int main(int argc, char **argv)
{
    char self[PATH_MAX], stub[PATH_MAX + 16];
    ssize_t n = readlink("/proc/self/exe", self, sizeof self - 1);
    if (n < 0)
        return 1;
    self[n] = 0;
    snprintf(stub, sizeof stub, "%s/StudioStub.exe", dirname(self));
    mono_config_parse(NULL);
    MonoDomain *domain = mono_jit_init(stub);
    MonoAssembly *assembly = mono_domain_assembly_open(domain, stub);
    if (!assembly)
        return 1;
    /* Mono takes the application's folder from the first argument. */
    argv[0] = stub;
    return mono_jit_exec(domain, assembly, argc, argv);
}
