/*
 * Stand-in for winmm.dll's MIDI device queries, built as libwinmm.so so that Mono's
 * DllImport("winmm.dll") finds it. There are no MIDI devices here: the ports attached are the
 * names given, separated by ';', in MIDI_IN_PORTS and MIDI_OUT_PORTS, read at each call.
 * Under Mono CharSet.Auto marshals as ANSI, so the caps structures carry 8-bit (UTF-8) names.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALPARAM 11
#define MAXPNAMELEN 32

typedef struct
{
    uint16_t wMid;
    uint16_t wPid;
    uint32_t vDriverVersion;
    char szPname[MAXPNAMELEN];
    uint16_t wTechnology;
    uint16_t wVoices;
    uint16_t wNotes;
    uint16_t wChannelMask;
    uint32_t dwSupport;
} MIDIOUTCAPS;

typedef struct
{
    uint16_t wMid;
    uint16_t wPid;
    uint32_t vDriverVersion;
    char szPname[MAXPNAMELEN];
    uint32_t dwSupport;
} MIDIINCAPS;

/* Walks the non-empty names in the variable; copies the one at index into name (when given)
   and returns how many names there are. */
static unsigned port_names(const char *variable, uintptr_t index, char *name)
{
    const char *list = getenv(variable);
    unsigned count = 0;
    while (list != NULL && *list != '\0')
    {
        size_t length = strcspn(list, ";");
        if (length > 0)
        {
            if (name != NULL && count == index)
            {
                size_t kept = length < MAXPNAMELEN - 1 ? length : MAXPNAMELEN - 1;
                memcpy(name, list, kept);
                name[kept] = '\0';
            }
            count++;
        }
        list += length;
        if (*list == ';')
        {
            list++;
        }
    }
    return count;
}

uint32_t midiInGetNumDevs(void)
{
    return port_names("MIDI_IN_PORTS", 0, NULL);
}

uint32_t midiOutGetNumDevs(void)
{
    return port_names("MIDI_OUT_PORTS", 0, NULL);
}

uint32_t midiInGetDevCaps(uintptr_t id, MIDIINCAPS *caps, uint32_t size)
{
    if (size < sizeof(*caps))
    {
        return MMSYSERR_INVALPARAM;
    }
    memset(caps, 0, sizeof(*caps));
    return id < port_names("MIDI_IN_PORTS", id, caps->szPname) ? MMSYSERR_NOERROR : MMSYSERR_BADDEVICEID;
}

uint32_t midiOutGetDevCaps(uintptr_t id, MIDIOUTCAPS *caps, uint32_t size)
{
    if (size < sizeof(*caps))
    {
        return MMSYSERR_INVALPARAM;
    }
    memset(caps, 0, sizeof(*caps));
    return id < port_names("MIDI_OUT_PORTS", id, caps->szPname) ? MMSYSERR_NOERROR : MMSYSERR_BADDEVICEID;
}
