/*
 * Stand-in for the native EnergyBus adapter libraries "eb" (libeb.so) and "ebemtas"
 * (libebemtas.so), which Pelrifen.ModelBasedTesting's EnergyBusAdapter and
 * EnergyBusAdapterCustomEmtas call through P/Invoke. The real libraries drive an EnergyBus
 * device over CAN; this machine has none. This file is built into both libraries and plays
 * a small device instead, with the functions the adapters call and nothing more.
 *
 * Messages are the adapters' strings: the tester's actions end in ";OUTPUT" (for example
 * "ENERGYBUS_PLUG CONNECTED;OUTPUT"), the device's status-word changes end in ";INPUT"
 * (for example "STATUS_WORD_CHANGED FSA_STATE_CONNECTED;INPUT").
 *
 * Device behaviour: it starts DISCONNECTED. ApplyInput queues the applied action itself (the
 * performed action), then, if the action changes the device state, the status-word change:
 *   ENERGYBUS_PLUG CONNECTED            DISCONNECTED -> CONNECTED
 *   ENERGYBUS_PLUG DISCONNECTED         any -> DISCONNECTED
 *   VALID_LSS_SET                       CONNECTED -> COMPATIBILITY_CHECK
 *   UPDATE_CONTROL_WORD ENTER_<X>       plugged -> X (OPERATING_ACT and OPERATING_PAS -> OPERATING)
 *   EBC_ABSENCE                         OPERATING -> MASTERLESS_OPERATING
 *   NMT_CONTROL RESET_NODE, NMT_CONTROL RESET_COMMUNICATION, LEAVE_NMT_OPERATIONAL
 *                                       plugged -> CONNECTED
 * ReceivePerformedAction hands out the queued messages in order; with none queued it waits
 * the quiescence timeout (milliseconds) and reports "TIMEOUT;INPUT".
 */

#include <stdint.h>
#include <string.h>
#include <time.h>

#define MESSAGE_SIZE 1024
#define QUEUE_SIZE 16

enum fsa_state { DISCONNECTED, CONNECTED, COMPATIBILITY_CHECK, LIMITING, OPERATING, MASTERLESS_OPERATING };

static const char *const state_names[] = {
	"DISCONNECTED", "CONNECTED", "COMPATIBILITY_CHECK", "LIMITING", "OPERATING", "MASTERLESS_OPERATING"
};

static intptr_t quiescence_timeout;
static enum fsa_state state;
static char queue[QUEUE_SIZE][MESSAGE_SIZE];
static int queue_lengths[QUEUE_SIZE];
static int queue_head;
static int queue_count;

static void enqueue(const char *message, int length)
{
	if (queue_count == QUEUE_SIZE)
		return;
	if (length > MESSAGE_SIZE)
		length = MESSAGE_SIZE;
	int slot = (queue_head + queue_count) % QUEUE_SIZE;
	memcpy(queue[slot], message, (size_t)length);
	queue_lengths[slot] = length;
	queue_count++;
}

static void change_state(enum fsa_state next)
{
	char message[MESSAGE_SIZE];
	if (next == state)
		return;
	state = next;
	strcpy(message, "STATUS_WORD_CHANGED FSA_STATE_");
	strcat(message, state_names[next]);
	strcat(message, ";INPUT");
	enqueue(message, (int)strlen(message));
}

static void reset_device(void)
{
	state = DISCONNECTED;
	queue_head = 0;
	queue_count = 0;
}

void InitialiseAdapter(intptr_t timeout)
{
	quiescence_timeout = timeout;
	reset_device();
}

void StartAdapter(void)
{
	reset_device();
}

void StopAdapter(void)
{
	queue_head = 0;
	queue_count = 0;
}

void ShutdownAdapter(void)
{
	reset_device();
}

void ApplyInput(const uint8_t *input, intptr_t size)
{
	char action[MESSAGE_SIZE];
	int length = size < MESSAGE_SIZE ? (int)size : MESSAGE_SIZE - 1;
	int plugged = state != DISCONNECTED;

	memcpy(action, input, (size_t)length);
	action[length] = '\0';
	enqueue(action, length);

	if (strcmp(action, "ENERGYBUS_PLUG CONNECTED;OUTPUT") == 0) {
		if (!plugged)
			change_state(CONNECTED);
	} else if (strcmp(action, "ENERGYBUS_PLUG DISCONNECTED;OUTPUT") == 0) {
		change_state(DISCONNECTED);
	} else if (strcmp(action, "VALID_LSS_SET;OUTPUT") == 0) {
		if (state == CONNECTED)
			change_state(COMPATIBILITY_CHECK);
	} else if (strcmp(action, "EBC_ABSENCE;OUTPUT") == 0) {
		if (state == OPERATING)
			change_state(MASTERLESS_OPERATING);
	} else if (strcmp(action, "NMT_CONTROL RESET_NODE;OUTPUT") == 0
		|| strcmp(action, "NMT_CONTROL RESET_COMMUNICATION;OUTPUT") == 0
		|| strcmp(action, "LEAVE_NMT_OPERATIONAL;OUTPUT") == 0) {
		if (plugged)
			change_state(CONNECTED);
	} else if (plugged && strcmp(action, "UPDATE_CONTROL_WORD ENTER_LIMITING;OUTPUT") == 0) {
		change_state(LIMITING);
	} else if (plugged && strcmp(action, "UPDATE_CONTROL_WORD ENTER_CONNECTED;OUTPUT") == 0) {
		change_state(CONNECTED);
	} else if (plugged && strcmp(action, "UPDATE_CONTROL_WORD ENTER_DISCONNECTED;OUTPUT") == 0) {
		change_state(DISCONNECTED);
	} else if (plugged && (strcmp(action, "UPDATE_CONTROL_WORD ENTER_OPERATING;OUTPUT") == 0
		|| strcmp(action, "UPDATE_CONTROL_WORD ENTER_OPERATING_ACT;OUTPUT") == 0
		|| strcmp(action, "UPDATE_CONTROL_WORD ENTER_OPERATING_PAS;OUTPUT") == 0)) {
		change_state(OPERATING);
	}
}

int32_t ReceivePerformedAction(uint8_t *output)
{
	static const char timeout_message[] = "TIMEOUT;INPUT";

	if (queue_count == 0) {
		struct timespec wait = { quiescence_timeout / 1000, (quiescence_timeout % 1000) * 1000000L };
		nanosleep(&wait, NULL);
		memcpy(output, timeout_message, sizeof timeout_message - 1);
		return (int32_t)(sizeof timeout_message - 1);
	}

	int length = queue_lengths[queue_head];
	memcpy(output, queue[queue_head], (size_t)length);
	queue_head = (queue_head + 1) % QUEUE_SIZE;
	queue_count--;
	return length;
}
